namespace Tvsu.Utility
{
    /// <summary>Commands the addin hands to the update agent program.</summary>
    public static class ConstCommandForManuAU
    {
        public const string SystemReboot = "-reboot";
    }
}
