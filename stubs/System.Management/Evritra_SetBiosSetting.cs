// Stand-in for the BIOS WMI provider (root\WMI): Evritra_SetBiosSetting.SetBiosSetting("Name,Value[,...];") keeps the
// value pending, as a BIOS does, until SaveBiosSettings writes it into the matching "Name,Value" row of
// Evritra_BiosSetting in the device-state file, and answers "Success"; a setting the BIOS does not have, or a value
// outside its selections (class Evritra_GetBiosSelections, table "selections", when it lists the setting), answers
// "Invalid Parameter". Instances come from the file.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal class Evritra_SetBiosSetting : WmiProvider
    {
        /// <summary>The values set and not yet saved, by setting name.</summary>
        internal static readonly Dictionary<string, string> Pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override string ClassName => "Evritra_SetBiosSetting";

        /// <summary>Whether a "Name,Value" current setting is the setting's.</summary>
        internal static bool IsSetting(string currentSetting, string name) =>
            (currentSetting ?? string.Empty).StartsWith(name + ",", StringComparison.OrdinalIgnoreCase);

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (methodName != "SetBiosSetting")
                return null;
            var parameter = (Convert.ToString(inParams.Values.TryGetValue("parameter", out var p) ? p : null) ?? string.Empty).TrimEnd(';');
            var parts = parameter.Split(',');
            var result = "Invalid Parameter";
            if (parts.Length >= 2 && parts[0].Length > 0 && IsSelectable(parts[0], parts[1])
                && WmiRepository.GetInstances("Evritra_BiosSetting").Any(o => IsSetting(o.Values.TryGetValue("CurrentSetting", out var c) ? c as string : null, parts[0])))
            {
                lock (Pending)
                    Pending[parts[0]] = parts[1];
                result = "Success";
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
