namespace Common.Model.AddinManifest.Ludp
{
    /// <summary>
    /// A registry value (Item under the key Container) that turns metrics on when it equals EnabledValue and off
    /// when it equals DisabledValue.
    /// </summary>
    public class PrivacyOption
    {
        public string Container { get; set; }

        public string EnabledValue { get; set; }

        public string DisabledValue { get; set; }

        public string Item { get; set; }

        public bool Valid()
        {
            return !string.IsNullOrEmpty(Container) && !string.IsNullOrEmpty(Item) && !string.IsNullOrEmpty(EnabledValue);
        }
    }
}
