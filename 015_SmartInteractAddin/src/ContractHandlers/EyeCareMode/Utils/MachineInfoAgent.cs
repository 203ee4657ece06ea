using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using System;
using System.Linq;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>Machine kind from SMBIOS: the product family decides.</summary>
    public static class MachineInfoAgent
    {
        public static bool IsYB9() => SmartGestureHelper.IsYB9();

        /// <summary>Think families and gaming families handle colour temperature in their own tools.</summary>
        public static bool IsThinkOrGaming() => Family.StartsWith("Think", StringComparison.OrdinalIgnoreCase) || IsGaming;

        /// <summary>Gaming machines do not show the eye-care UI.</summary>
        public static bool ShouldGamingShowECMUI() => !IsGaming;

        private static bool IsGaming => Family.IndexOf("Gaming", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string Family => Device.Smbios.Family ?? string.Empty;
    }

    /// <summary>Machine types (SMBIOS Mt) allowed the Intel CUI path: the addin setting "ECMAllowList", comma separated.</summary>
    public static class MachineAllowList
    {
        public static bool IsMachineInAllowList() => InList("ECMAllowList");

        internal static bool InList(string setting)
        {
            string list = null;
            AddinEnvironment.CloudSettings?.TryGetValue(setting, out list);
            var mt = Device.Smbios.Mt;
            return !string.IsNullOrEmpty(mt) && (list ?? string.Empty).Split(',').Select(s => s.Trim()).Contains(mt, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Machine types whose panel takes colour calibration instead of the graphics driver: setting "ECMWhiteList".</summary>
    public static class WhiteList
    {
        public static bool GetVersionSupported() => MachineAllowList.InList("ECMWhiteList");
    }
}
