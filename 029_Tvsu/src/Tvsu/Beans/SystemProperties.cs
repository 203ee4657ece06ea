namespace Tvsu.Beans
{
    /// <summary>This machine as the engine describes it: operating system, its language, machine type-model.</summary>
    public class SystemProperties
    {
        public string Os { get; set; }

        public string OsLanguage { get; set; }

        public string Mtm { get; set; }
    }
}
