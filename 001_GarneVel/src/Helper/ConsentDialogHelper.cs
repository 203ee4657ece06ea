/*
 * Shows the application's yes/no dialogs by handing resource title, body and button texts, plus an
 * icon type, to ConsentDialogUX3.ShowAsync, then returns the user's ContentDialogResult. When
 * forceDisplay is true, each Show method first closes whatever dialog ConsentDialogUX3 has open.
 * The class also exposes that close step and an open-dialog check, so callers can tell whether a
 * dialog is already on screen.
 */
using GarneVel.Resources;
using GarneVel.Views.Dialog;
using System.Threading.Tasks;

namespace GarneVel.Helper
{
    public class ConsentDialogHelper
    {
        /// <summary>
        /// 显示CTA SmartSense透明机密取证的弹窗
        /// </summary>
        /// <param name="forceDisplay"></param>
        public static async Task<ContentDialogResult> ShowCtaConsentDialogAsync(bool forceDisplay = false)
        {
            // With forceDisplay false the call goes straight to ShowAsync; how an already open
            // dialog is then treated depends on ConsentDialogUX3.
            if (forceDisplay)
            {
                DismissAllConsentDialogs();
            }
            return await ConsentDialogUX3.ShowAsync(
                Resources.Resources.CTAConsent_Title, Resources.Resources.CTAConsent_Content,
                Resources.Resources.YesBtnTxt, Resources.Resources.NoBtnTxt, IconType.None);
        }

        /// <summary>
        /// 显示是否上报错误给Lenovo服务器的询问窗口
        /// </summary>
        /// <param name="forceDisplay"></param>
        public static async Task<ContentDialogResult> ShowAskForReportErrorConsentDialogAsync(bool forceDisplay = false)
        {
            if (forceDisplay)
            {
                DismissAllConsentDialogs();
            }
            // Only the error-report and plugin-failure dialogs use the warning icon; the CTA and
            // dependency dialogs use none.
            return await ConsentDialogUX3.ShowAsync(
                Resources.Resources.AskForReportError_Title, Resources.Resources.AskForReportError_Content,
                Resources.Resources.YesBtnTxt, Resources.Resources.NoBtnTxt, IconType.Warning);
        }

        /// <summary>
        /// 显示插件初始化失败的窗口
        /// </summary>
        /// <param name="forceDisplay"></param>
        public static async Task<ContentDialogResult> ShowPluginIntializeFailedConsentDialogAsync(bool forceDisplay = false)
        {
            if (forceDisplay)
            {
                DismissAllConsentDialogs();
            }
            return await ConsentDialogUX3.ShowAsync(
                Resources.Resources.PluginInitializedFailed_Title, Resources.Resources.PluginInitializedFailed_Content,
                Resources.Resources.YesBtnTxt, Resources.Resources.NoBtnTxt, IconType.Warning);
        }

        /// <summary>
        /// 显示安装必要环境的窗口
        /// </summary>
        /// <param name="status"></param>
        /// <param name="forceDisplay"></param>
        public static async Task<ContentDialogResult> ShowInstallingDependencyConsentDialogAsync(
            GarneVel.Dependency.DependencyAgent.DependencyStatus status, bool forceDisplay = false)
        {
            if (forceDisplay)
            {
                DismissAllConsentDialogs();
            }

            // The body is built from whichever parts are missing. If both the service and the
            // WebView2 runtime are not ready, the two texts are joined with no separator; if both
            // are ready, the dialog is still shown, with an empty body.
            string consentContent = string.Empty;
            if (!status.IsVantageSvcReady)
            {
                consentContent = Resources.Resources.AllowInstallingVantageSvc_Content;
            }
            if (!status.IsWebView2RuntimeReady)
            {
                consentContent += Resources.Resources.AllowInstallingWv2Runtime_Content;
            }

            // The dependency dialog uses its own OK and No button texts instead of the shared
            // Yes/No pair.
            return await ConsentDialogUX3.ShowAsync(
                Resources.Resources.AllowInstallingDependency_Title, consentContent,
                Resources.Resources.AllowInstallingDependency_OKBtnTxt, Resources.Resources.AllowInstallingDependency_NoBtnTxt, IconType.None);
        }

        /// <summary>
        /// 关闭并清空既有的 Dialog
        /// </summary>
        public static void DismissAllConsentDialogs()
        {
            ConsentDialogUX3.CloseDialog();
        }

        //为啥要搞一个这个函数，因为错误窗口可能被Switch/CTA之类的窗口挡住了或者没有
        public static bool IsConsentDialogVisible()
        {
            // Reads the dialog's open state straight from ConsentDialogUX3, so it reflects any
            // dialog shown through that class, not only the ones opened here.
            return ConsentDialogUX3.IsDialogOpen;
        }
    }
}
