/*
 * Holds the audio contract name and its commands; Get-Capability also appears in the other
 * contracts, so the contract name tells them apart.
 */
namespace DolbyAccessAddin.PayloadTypes.QualcommAudio
{
    public static class QualcommAudioCommands
    {
        public const string ContractName = "Qualcomm.Audio";

        public const string GetCapability = "Get-Capability";
        public const string GetStatus = "Get-Status";
        public const string SetStatus = "Set-Status";
    }
}
