namespace Tvsu.Util
{
    /// <summary>One entry of the supported docks list.</summary>
    public class SupportedDock
    {
        public string machine_type { get; set; }

        public string name { get; set; }

        /// <summary>What the dock's USB device id contains (alternatives separated by '/').</summary>
        public string dock_identifier { get; set; }
    }
}
