/*
 * Holds the voice contract name and its three command strings: a capability query, a get and a
 * set.
 */
namespace DolbyAccessAddin.PayloadTypes.DolbyVoice
{
    public static class DolbyVoiceCommands
    {
        public const string ContractName = "DolbyAccess.Voice";

        public const string GetCapability = "Get-Capability";
        public const string GetMode = "Get-Mode";
        public const string SetMode = "Set-Mode";
    }
}
