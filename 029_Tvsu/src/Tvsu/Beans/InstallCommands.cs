namespace Tvsu.Beans
{
    /// <summary>How a package installs: its command, and the return codes by which it says the user canceled.</summary>
    public class InstallCommands
    {
        public string InstallCommand { get; set; }

        /// <summary>The driver's .inf file, for a package that installs by one.</summary>
        public string InfFile { get; set; }

        public string RCcancel { get; set; }
    }
}
