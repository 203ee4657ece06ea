namespace Keyboard_Core.Interfaces
{
    public interface IHidKeyboardControl
    {
        /// <summary>
        /// determine if HID Keyboard or not
        /// </summary>
        bool HidKeyboardMachine { get; }

        /// <summary>
        /// Get Keyboard BackLight Level
        /// </summary>
        /// <returns></returns>
        bool GetKeyboardBackLightLevel(out int level);

        /// <summary>
        /// Returns a status code through nStatus and reports through the bool whether it could be
        /// read.
        /// </summary>
        bool GetKeyboardBackLightStatus(out int nStatus);

        /// <summary>
        /// Set Keyboard BackLight Status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        bool SetKeyboardBacklightStatus(int nStatus);
    }
}
