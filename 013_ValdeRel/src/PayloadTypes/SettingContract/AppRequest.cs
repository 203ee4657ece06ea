namespace ValdeRel.PayloadTypes.SettingContract
{
    /// <summary>
    /// Payload of OpenTheApp / DownTheApp: the app by its name in the app list, and the arguments it is opened with.
    /// </summary>
    public class AppRequest
    {
        public string AppName { get; set; }
        public string Parameter { get; set; }
    }
}
