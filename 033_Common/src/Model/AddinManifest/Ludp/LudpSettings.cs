namespace Common.Model.AddinManifest.Ludp
{
    /// <summary>
    /// Where the opt-in for metrics is read: the machine policy first, then the user's preference.
    /// </summary>
    public class LudpSettings
    {
        public PrivacyOption ADPolicy { get; set; }

        public PrivacyOption UserPreference { get; set; }
    }
}
