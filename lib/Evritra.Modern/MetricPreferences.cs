namespace Evritra.Modern.CoreTypes.Contracts.MetricPreferences
{
    /// <summary>The metrics preferences contract (served by the telemetry addin).</summary>
    public static class MetricContractConstants
    {
        public static class Get
        {
            public const string ContractName = "MetricPreferences";
            public const string CommandNameGetAppMetricCollectionSetting = "Get-AppMetricCollectionSetting";
            public const string CommandNameSetAppMetricCollectionSettings = "Set-AppMetricCollectionSettings";
        }
    }

    public class App
    {
        public string ID { get; set; }
        public string MetricCollectionState { get; set; }
    }

    public class AppIdentifier
    {
        public App App { get; set; }
        public string Lang { get; set; }
    }

    public class AppMetricCollectionSettingRequest
    {
        public App App { get; set; }
        public string Lang { get; set; }
    }

    public class AppMetricCollectionResponse
    {
        public App App { get; set; }
    }
}
