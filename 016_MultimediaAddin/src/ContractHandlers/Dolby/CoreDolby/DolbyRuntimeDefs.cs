using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    /// <summary>
    /// Profile names and numbers. An engine profile is keyed "EQSPKR;&lt;number&gt;", numbered as the scene
    /// categories (Movie 0, Music 1, Games 2, Voip 3, Personalize 4, Dynamic 5); "DS1;0" is the switched-off state.
    /// </summary>
    public static class DolbyRuntimeDefs
    {
        public static readonly string AssemblyDir = Path.GetDirectoryName(typeof(DolbyRuntimeDefs).Assembly.Location);

        public static readonly Dictionary<string, string> ProfileFriendlyName = new Dictionary<string, string>
        {
            ["DS1;0"] = "Off",
            ["EQSPKR;0"] = "Movie",
            ["EQSPKR;1"] = "Music",
            ["EQSPKR;2"] = "Games",
            ["EQSPKR;3"] = "Voip",
            ["EQSPKR;4"] = "Personalize",
            ["EQSPKR;5"] = "Dynamic",
        };

        public static readonly Dictionary<string, string> ProfileNameToProfileNumber = ProfileFriendlyName
            .Where(p => p.Key.StartsWith("EQSPKR;"))
            .ToDictionary(p => p.Value, p => p.Key.Substring("EQSPKR;".Length));

        /// <summary>
        /// Modes of the PCEE3S effect of Realtek and Conexant codecs (DolbyProfile numbering).
        /// </summary>
        public static readonly Dictionary<string, int> Pcee3sProfileNumber = new Dictionary<string, int>
        {
            ["Off"] = (int)DolbyProfile.DolbyProfileModeOff,
            ["Normal (Conexant)"] = (int)DolbyProfile.DolbyProfileModeConexantNormal,
            ["Cinema"] = (int)DolbyProfile.DolbyProfileModeCinema,
            ["Music"] = (int)DolbyProfile.DolbyProfileModeMusic,
            ["Surround"] = (int)DolbyProfile.DolbyProfileModeSurround,
        };
    }
}
