// Stand-in for the BIOS WMI provider (root\WMI): Evritra_SaveBiosSettings.SaveBiosSettings commits what
// SetBiosSetting wrote (already kept in the device-state file) and answers "Success". Instances come from the file.
namespace System.Management
{
    internal class Evritra_SaveBiosSettings : WmiProvider
    {
        public override string ClassName => "Evritra_SaveBiosSettings";

        public override ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams)
        {
            if (methodName != "SaveBiosSettings")
                return null;
            var outParams = new ManagementBaseObject("__PARAMETERS");
            outParams.Values["return"] = "Success";
            return outParams;
        }
    }
}
