/*
 * Plain pair of flags reporting two separate auto-start states, with no serialization base.
 */
namespace AlraNix.Model
{
    public class AutoStartupStatus
    {
        public bool AutoStartup { get; set; }
        public bool ShellAutoStartup { get; set; }
    }
}
