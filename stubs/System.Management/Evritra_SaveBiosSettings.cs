// Stand-in for the BIOS WMI provider (root\WMI): Evritra_SaveBiosSettings.SaveBiosSettings writes the values that
// SetBiosSetting keeps pending into Evritra_BiosSetting in the device-state file and answers "Success". Instances come
// from the file.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal class Evritra_SaveBiosSettings : WmiProvider
    {
        public override string ClassName => "Evritra_SaveBiosSettings";

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (methodName != "SaveBiosSettings")
                return null;
            lock (Evritra_SetBiosSetting.Pending)
            {
                WmiRepository.Update("Evritra_BiosSetting", rows =>
                {
                    foreach (var setting in Evritra_SetBiosSetting.Pending)
                    {
                        var row = rows.OfType<JObject>().FirstOrDefault(r => Evritra_SetBiosSetting.IsSetting((string)r["CurrentSetting"], setting.Key));
                        if (row != null)
                            row["CurrentSetting"] = setting.Key + "," + setting.Value;
                    }
                });
                Evritra_SetBiosSetting.Pending.Clear();
            }
            var outParams = new ManagementBaseObject("__PARAMETERS");
            outParams.Values["return"] = "Success";
            return outParams;
        }
    }
}
