/*
 * Holds the string names shared by the toast code: registry key paths, registry value names,
 * message ids, and action strings that also serve as toast argument tokens and metrics labels.
 * Camera-cover and privacy-alert entries come in two sets, and the By-prefixed ones point at a
 * separate ByToast registry branch.
 */
namespace SmartInteractAddin.Toast
{
     public class Constants
    {
        // The name of the component
        public static readonly string SmartInteractAddinName = "SmartInteractAddin";
        /// <summary>
        /// Name of the registry value that CommonToastFunc.IsQuietTimeFinished caches under each
        /// feature's key.
        /// </summary>
        public static readonly string QuietTimeFinished = "QuietTimeFinished";

        // Toast window display count / date&time / message id / action names
		public static readonly string ToastDisplayTimes = "DisplayTimes";
		public static readonly string ToastLastDisplayDateTime = "LastDisplayDateTime";
		public static readonly string ToastSendMessageTrigger = "SendMessage";
        /// <summary>
        /// Serves as the registry value name for the opt-out flag, as the token searched for in
        /// callback arguments, and as a metrics action, so changing it changes all three together.
        /// </summary>
        public static readonly string ToastNotShowAgainButton = "NotShowAgain";
        public static readonly string ToastLearnMoreButton = "LearnMore";
        public static readonly string ToastDismissButton = "Dismiss";
        public static readonly string ToastCloseButton = "Close";
        /// <summary>
        /// Matched as a substring of the lowered callback arguments, so it has to stay a fragment
        /// of the argument text the toast returns.
        /// </summary>
        public static readonly string ToastChoiceContent = "choice=content";
        public static readonly string ToastClickContent = "Content";		
        public static readonly string ToastDisplayed = "Displayed";		

        // Camera Cover
        public static readonly string CameraCoverMessageId = "8697429B-0D55-47AB-8894-80A9C4171569";
        /// <summary>
        /// CameraCoverToast opens this path under Registry.CurrentUser and stores DisplayInfo and
        /// NotShowAgain here, and CommonToastFunc stores QuietTimeFinished here as well.
        /// </summary>
        public static readonly string CameraCoverToastRegKey = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\Toast\CameraCover";
        public static readonly string CameraCoverToastName = "CameraCoverToast";
        /// <summary>
        /// Value name that holds the "count|timestamp" string.
        /// </summary>
        public static readonly string CameraCoverToastDisplayInfo = "DisplayInfo";

        // Privacy Alert
        public static readonly string PrivacyAlertMessageId = "99176552-18B9-4DA6-981E-9B6E7F9510B4";
        public static readonly string PrivacyAlertToastRegKey = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\Toast\PrivacyAlert";
        public static readonly string PrivacyAlertToastName = "PrivacyAlertToast";
        public static readonly string PrivacyAlertToastTitle = "PrivacyAlertTitle";
        public static readonly string PrivacyAlertToastDescription = "PrivacyAlertDesc";

        
        // Camera Cover
        public static readonly string ByCameraCoverMessageId = "EE649C35-9EBB-467B-A0F9-2AA88CE5F480";
        public static readonly string ByCameraCoverToastRegKey = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ByToast\CameraCover";

        // Privacy Alert
        public static readonly string ByPrivacyAlertMessageId = "FE06EB6E-B1DC-4A16-9E70-E44C8BE82BD7";
        public static readonly string ByPrivacyAlertToastRegKey = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ByToast\PrivacyAlert";
    }
}
