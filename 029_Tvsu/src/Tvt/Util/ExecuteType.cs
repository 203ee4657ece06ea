namespace Tvt.Util.Enum
{
    /// <summary>
    /// How (and by whom) an engine run was started and what it does; flags, as a scan may also download.
    /// </summary>
    [System.Flags]
    public enum ExecuteType
    {
        Default = 0,
        SCAN = 1 << 0,
        DOWNLOAD = 1 << 1,
        install = 1 << 2,
        Manual = 1 << 3,
        Scheduler = 1 << 4,
        Advanced_Scheduler = 1 << 5,
        Schedule = 1 << 6,
        ScheduledTask = 1 << 7,
        Update_Automaically = 1 << 8,
        ASYNCRONIZED = 1 << 9,
        Slim = 1 << 10,
        Query = 1 << 11,
        Remote = 1 << 12,
        NotifyCaller = 1 << 13,
        Cmd = 1 << 14,
        InstallOnlyEx = 1 << 15,
        PreInstall = 1 << 16,
        Local = 1 << 17,
        BackGround = 1 << 18,
        bvtcommandline = 1 << 19,
    }
}
