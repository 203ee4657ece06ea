namespace ObnoRo.Utilities
{
    public static class CommandLineHelper
    {
        /// <summary>
        /// The AMO hot key starts the widget with --AMO alone; every other start names its reason.
        /// </summary>
        public static bool IsLaunchedByAmoHotKey(Options options)
        {
            return options != null && options.AMO
                && !(options.StartByContractEnable || options.StartInSessionLogon || options.StartInSessionUnlock || options.StartWhenCheckStatus
                     || options.StartInInstaller || options.Restart || options.StartByToastNotification);
        }
    }
}
