using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.ConfigService.Hypothesis
{
    /// <summary>
    /// What the user chose about the machine's use (role, segment, tags), kept for the filters.
    /// </summary>
    public class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        public string SmbRole { get; set; }

        public string Segment { get; set; }

        /// <summary>
        /// Comma-separated.
        /// </summary>
        public string CustomTags { get; set; }
    }
}
