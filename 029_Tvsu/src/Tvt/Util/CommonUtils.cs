namespace Tvt.Util
{
    /// <summary>Run-wide settings of the engine.</summary>
    public static class CommonUtils
    {
        /// <summary>Whether this run was launched to work without asking the user (no dialogs).</summary>
        public static bool QuietLaunch { get; set; }
    }
}
