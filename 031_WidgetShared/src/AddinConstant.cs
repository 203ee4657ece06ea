/*
 * Shared string keys, event and contract names, and RPC endpoint names used by the widget code.
 * Each is a static readonly field, set once when the class is first used.
 */
using System.Security.Principal;

namespace WidgetShared
{
	public class AddinConstant
	{
		public static readonly string StartUpKey = "NeedStartUp";
		public static readonly string TopMostKey = "TopMost";
		public static readonly string WidgetHostStatuskey = "WidgetHostStatus";

		public static readonly string WidgetCurrentEntry = "WidgetCurrentEntry";

		public static readonly string EvritraWidgetHostRpcEndPoint = "C04813FE-7B2D-45A4-9CCE-1E2EE78A81E0-" + WindowsIdentity.GetCurrent().Name.Replace('\\', '-');
		public static readonly string DefaultEntry = "smbcontainerwidget";
		public static readonly string TriggerRegisterSpecificEventkey = "16F39A2A-2210-43F7-AA13-B39C4CA8201A";
		public static readonly string ContractForCustomerEvent = "ObnoRo";
		public static readonly string ContractForHostControl = "EvritraWidgetHostController";
		public static readonly string BaiyingDarkModeChangedEvent = "Baiying.ThemeUpdated";
		public static readonly string MessagingNotificationEvent = "AlraNix_MessagingNotification";
        public static readonly string BaiyingAuoStartChanged = "BaiyingAuoStartChanged";
    }
}
