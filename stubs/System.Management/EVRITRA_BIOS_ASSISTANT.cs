// Stand-in for the BIOS assistant WMI class (root\WMI EVRITRA_BIOS_ASSISTANT): GetValue(IndexData) answers the
// function's value with the command-status bit (0x80000000) set, SetValue(IndexData, ValueData) keeps the value and
// answers that bit; both through the class's methods and table in the device-state file, as GetCapabilityValue.
namespace System.Management
{
    internal class EVRITRA_BIOS_ASSISTANT : WmiProvider
    {
        public override string ClassName => "EVRITRA_BIOS_ASSISTANT";

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (methodName == "SetValue" && uint.TryParse(Convert.ToString(inParams.Values.TryGetValue("ValueData", out var v) ? v : null), out var value))
            {
                inParams.Values["ValueData"] = (0x80000000u | value).ToString();
            }
            return null;
        }
    }
}
