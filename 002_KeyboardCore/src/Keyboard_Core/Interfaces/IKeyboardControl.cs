using Vantage.Diagnostics.Framework.HAL.Devices;

namespace Keyboard_Core.Interfaces
{
    /// <summary>
    /// Contract for the keyboard backlight operations. Status values passed to the get and set
    /// methods are the HidData_Backlight numbers: 0 off, 1 low, 2 high. The level read by
    /// GetKeyboardBackLightLevel uses a separate scale, 0 low and 1 high, so a level must not be
    /// passed as a status without mapping. Each method reports failure through its bool result
    /// rather than by throwing, so callers should check it before using an out value. The saved
    /// capability is whatever SaveStdBacklightCapability last stored, which may differ from what
    /// the hardware reports now.
    /// </summary>
    public interface IKeyboardControl
    {
        /// <summary>
        /// Check if the keyboard has the capability of automatic backlight.
        /// </summary>
        /// <returns>true - has the capability;false - does not have the capability.</returns>
        bool GetAutomaticBacklightCapability();

        /// <summary>
        /// Get the STD keyboard backlight cpability save on the storage
        /// </summary>
        /// <returns>true - has the capability;false - does not have the capability.</returns>
        bool GetSavedStdKbdBacklightCapability();

        /// <summary>
        /// Get the standard keyboard backlight status.
        /// </summary>
        /// <param name="nStatus">
        /// Backlight status:
        ///             HIDDATA_BACKLIGHT_LOW = 1 - Low status
        ///             HIDDATA_BACKLIGHT_HIGH = 2 - High status
        /// </param>
        /// <param name="hidKbdData">HID keyboard data.</param>
        /// <returns>true - success;false - failed.</returns>
        bool GetKeyboardBackLightStatus(out int nStatus, ref HidKbdData hidKbdData);

        /// <summary>
        /// Set the standard keyboard backlight status.
        /// </summary>
        /// <param name="nStatus">Backlight status:
        ///             HIDDATA_BACKLIGHT_OFF = 0 - OFF
        ///             HIDDATA_BACKLIGHT_LOW = 1 - Low status
        ///             HIDDATA_BACKLIGHT_HIGH = 2 - High status
        /// </param>
        /// <param name="hidKbdData">HID keyboard data.</param>
        /// <returns>true - success;false - failed.</returns>
        bool SetKeyboardBackLightStatus(int nStatus, ref HidKbdData hidKbdData);

        /// <summary>
        /// Get the standard keyboard backlight level.
        /// </summary>
        /// <param name="level">
        /// Backlight level:
        ///             0 - Low level
        ///             1 - High level
        /// </param>
        /// <returns>true - success;false - failed.</returns>
        bool GetKeyboardBackLightLevel(out int level);

        /// <summary>
        /// Save the standard keyboard backlight capability to storage.
        /// </summary>
        /// <param name="status">If the keyboard has standard keyboard backlight capability:
        ///             true - has the capability
        ///             false - does not have the capability
        /// </param>
        /// <returns>true - success;false - failed.</returns>
        bool SaveStdBacklightCapability(bool status);
    }
}
