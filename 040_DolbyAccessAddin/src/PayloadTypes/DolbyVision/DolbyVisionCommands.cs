/*
 * Holds the vision contract name and the three command strings that requests under it can carry.
 */
namespace DolbyAccessAddin.PayloadTypes.DolbyVision
{
    public static class DolbyVisionCommands
    {
        public const string ContractName = "DolbyAccess.Vision";

        public const string GetCapability = "Get-Capability";
        public const string GetActiveMode = "Get-ActiveMode";
        public const string SetActiveMode = "Set-ActiveMode";
    }
}
