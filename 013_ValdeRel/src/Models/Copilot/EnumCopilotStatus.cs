namespace ValdeRel.Models.Copilot
{
    /// <summary>
    /// Each high nibble marks one phase: 0x0 for install, 0x1 for download, 0x2 for run. New values
    /// should stay inside their phase's range.
    /// </summary>
    public enum EnumCopilotStatus: byte
    {
        Unknown = 0X00,
        NotInstalled = 0x01,     //未安装
        Installing = 0x02,       //安装中
        InstallInterrupted = 0x03,//安装中断
        InstalledByCopilot = 0x04, //已安装，并且是公模安装
        InstalledNotByCopilot = 0x05, //已安装，但不是公模安装

        Downloading = 0x10, //下载中
        DownloadFinished = 0x11, //下载完成
        DownloadInterrupted = 0x12, //下载中断

        Running = 0x20, //运行中
        Stoped = 0x21, //运行停止
    }
}
