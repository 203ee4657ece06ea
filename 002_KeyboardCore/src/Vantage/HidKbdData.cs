namespace Vantage.Diagnostics.Framework.HAL.Devices
{
    /// <summary>
    /// Identifies a HID keyboard and the collections that get and set its backlight; every value is the
    /// hexadecimal text of the signed keyboard list (for example "17EF").
    /// </summary>
    public struct HidKbdData
    {
        public string VendorID { get; set; }

        public string ProductID { get; set; }

        public string GetHidUsagePage { get; set; }

        public string GetHidUsage { get; set; }

        public string SetHidUsagePage { get; set; }

        public string SetHidUsage { get; set; }
    }
}
