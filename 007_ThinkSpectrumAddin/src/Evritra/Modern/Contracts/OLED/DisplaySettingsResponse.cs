namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// The settings the display core holds.
    /// </summary>
    public class DisplaySettingsResponse
    {
        public SettingList List { get; set; }
    }
}
