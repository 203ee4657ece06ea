using System.Collections.Generic;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    /// <summary>
    /// The engine interface (as DolbyEntry names it) behind each capability and profile key of the contract.
    /// </summary>
    public static class AudioProfileCapabilityList
    {
        public static readonly Dictionary<string, string> CapabilityToInterface = new Dictionary<string, string>
        {
            ["IsDolbyPower"] = "dp",
            ["IsDolbyAudioProfile"] = "db",
        };

        public static readonly Dictionary<string, string> ProfileToInterface = new Dictionary<string, string>
        {
            ["CurrentAudioProfile"] = "ap",
        };
    }
}
