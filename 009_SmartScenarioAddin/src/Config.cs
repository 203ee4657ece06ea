/*
 * Holds the registry locations the addin shares and loads the dispatcher XML file into
 * DispatcherConfigs. _dispatchSetting is a shared static that FeatureLogic.GetCurrentDolbyMode
 * reads, so it must be assigned before that call.
 */
using System.Xml.Serialization;

using Evritra.VantageService.Utilities.RegistryUtil;
using System.IO;
using SmartScenarioAddin;

public static class Config
{
    public const string RegistryPath = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\SmartEngine\modules\F0900";
    public const string RegistryDefaultMode = @"scene_mode";

    public const string SmartNoiseCancelledAddinRegistryPath = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\SmartEngine\modules\F4006";
    public const string RegistryNoiseMicroMode = @"noise_micro_mode";
    public static DispatcherConfigs _dispatchSetting;

    public static DispatcherConfigs DeserializeDispatchConfigs(string file)
    {
        DispatcherConfigs dispatcherConfigs = null;
        var serializer = new XmlSerializer(typeof(DispatcherConfigs));

        // The file is opened read-only, and the using block disposes it even when deserialization
        // throws; a missing file or bad XML throws to the caller.
        using (var reader = new FileStream(file, FileMode.Open, FileAccess.Read))
        {
            dispatcherConfigs = (DispatcherConfigs)serializer.Deserialize(reader);
        }

        return dispatcherConfigs;
    }
}
