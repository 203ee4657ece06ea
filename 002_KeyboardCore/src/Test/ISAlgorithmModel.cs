namespace Test
{
    /// <summary>
    /// Hid keyboard report ID.
    /// </summary>
    internal enum HidReportID
    {
        /// <summary>
        /// Hid keyboard report ID - Backlight.
        /// </summary>
        HID_REPORTID_BACKLIGHT = 0xC4,
    }

    /// <summary>
    /// Numeric values must match the status numbers used in backlight requests, so do not renumber
    /// them.
    /// </summary>
    internal enum HidData_Backlight
    {
        /// <summary>
        /// Zero means off, so an unset status reads as off.
        /// </summary>
        HIDDATA_BACKLIGHT_OFF = 0, // OFF status
        HIDDATA_BACKLIGHT_LOW = 1,  // Low status
        HIDDATA_BACKLIGHT_HIGH = 2,  // High status
    }

}
