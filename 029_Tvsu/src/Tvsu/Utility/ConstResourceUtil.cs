namespace Tvsu.Utility
{
    /// <summary>Names of the texts read through ResourceUtil.</summary>
    public static class ConstResourceUtil
    {
        public const string Security_Reboot_Tip_Required_flagged = "Security_Reboot_Tip_Required_flagged";
    }
}
