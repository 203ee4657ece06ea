namespace Tvsu.Sdk.Event
{
    /// <summary>The install process's progress: which package installs, how many are done of how many.</summary>
    public class InstallProcessEvent : IEvent
    {
        public int Progress { get; set; }
        public string ProcessName { get; set; }
        public string GroupProcessName { get; set; }
        public string CurrentDescriptionInstalling { get; set; }
        public int CurrentUpdateInstalled { get; set; }
        public int TotalUpdatesToInstall { get; set; }
    }
}
