// Stand-in for the BIOS WMI provider (root\WMI): Evritra_SetBiosSetting.SetBiosSetting("Name,Value[,...];") changes
// the matching "Name,Value" row of Evritra_BiosSetting in the device-state file and answers "Success"; a setting the
// BIOS does not have, or a value outside its selections (class Evritra_GetBiosSelections, table "selections", when it
// lists the setting), answers "Invalid Parameter". Instances come from the file.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal class Evritra_SetBiosSetting : WmiProvider
    {
        public override string ClassName => "Evritra_SetBiosSetting";

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (methodName != "SetBiosSetting")
                return null;
            var parameter = (Convert.ToString(inParams.Values.TryGetValue("parameter", out var p) ? p : null) ?? string.Empty).TrimEnd(';');
            var parts = parameter.Split(',');
            var result = "Invalid Parameter";
            if (parts.Length >= 2 && parts[0].Length > 0 && IsSelectable(parts[0], parts[1]))
            {
                WmiRepository.Update("Evritra_BiosSetting", rows =>
                {
                    var row = rows.OfType<JObject>().FirstOrDefault(r => ((string)r["CurrentSetting"] ?? string.Empty)
                        .StartsWith(parts[0] + ",", StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                    {
                        row["CurrentSetting"] = parts[0] + "," + parts[1];
                        result = "Success";
                    }
                });
            }
            var outParams = new ManagementBaseObject("__PARAMETERS");
            outParams.Values["return"] = result;
            return outParams;
        }

        private static bool IsSelectable(string item, string value)
        {
            var selections = WmiRepository.GetInstances("Evritra_GetBiosSelections").FirstOrDefault();
            if (selections == null)
                return true;
            var inParams = new ManagementBaseObject("__PARAMETERS");
            inParams.Values["Item"] = item;
            try
            {
                var list = Convert.ToString(WmiRepository.InvokeMethod("Evritra_GetBiosSelections", selections, "GetBiosSelections", inParams)["Selections"]);
                return list.Split(',').Any(s => s.Trim().Equals(value, StringComparison.OrdinalIgnoreCase));
            }
            catch (ManagementException)
            {
                return true; // no selections listed for this item
            }
        }
    }
}
