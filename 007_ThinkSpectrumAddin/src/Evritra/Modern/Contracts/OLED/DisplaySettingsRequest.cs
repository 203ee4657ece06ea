namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// What the display core is asked to apply.
    /// </summary>
    public class DisplaySettingsRequest
    {
        public SettingList List { get; set; }

        public DisplayModeList ModeList { get; set; }
    }
}
