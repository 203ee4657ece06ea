namespace Evritra.Modern.Contracts.AppScenario
{
    /// <summary>
    /// The app-scenario contract (the Dolby agent names it too: SystemManagement.AppScenario, Set-FeatureStatus).
    /// </summary>
    public static class AppScenarioContractConstants
    {
        public static class Get
        {
            public const string EvritraAppScenarioPluginContractName = "SystemManagement.AppScenario";

            public const string CommandNameGetFeatureStatus = "Get-FeatureStatus";

            public const string CommandNameSetFeatureStatus = "Set-FeatureStatus";
        }
    }
}
