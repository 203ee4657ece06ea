using ValdeRel.PayloadTypes.DownloaderContract;

namespace ValdeRel.PayloadTypes.SettingContract
{
    /// <summary>
    /// The arguments of AppStatusNotifyEvent: which app, at which stage, in which state.
    /// </summary>
    public class StatusResponse
    {
        public string DownloadApp { get; set; }
        public StageType Stage { get; set; }
        public StatusType Status { get; set; }
        public string Value { get; set; }
    }
}
