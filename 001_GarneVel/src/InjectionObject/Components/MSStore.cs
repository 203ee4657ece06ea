/*
 * Exposes Microsoft Store, Feedback Hub and mail actions to script through COM. Each action
 * reports back by invoking a script callback object through COMHelper.InvokeJsCallBack. Apart from
 * IsMSStoreRatingSupported, every public call returns at once: the work either runs on a pooled
 * thread via Task.Run or is chained with ContinueWith onto the Launcher task, and the answer
 * arrives later through the callback. IsFeedbackHubSupported reuses the install check with a fixed
 * package family name. The other actions launch one of the fixed URIs held in the static fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Utilities.COM;
using Windows.Foundation.Metadata;
using Windows.Services.Store;
using Windows.System;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class MSStore
    {
        /// <summary>
        /// Used only as a probe in IsAppInstalledAsync, where the query asks whether a given
        /// package could handle this URI; it is never launched.
        /// </summary>
        private static readonly Uri DummyUri = new Uri("mailto:dummy@vendor.example");
        private static readonly Uri FeedbackhubUri = new Uri("windows-feedback:///?appid=FEEDBACK_APP_ID_PLACEHOLDER");
        private static readonly Uri MsStorePrdVantage = new Uri("ms-windows-store://review/?ProductId=STORE_PRODUCT_ID_PLACEHOLDER");
        /// <summary>
        /// Package family name passed to IsAppInstalledAsync by IsFeedbackHubSupported.
        /// </summary>
        private static readonly string Feedbackhubpfn = "Microsoft.WindowsFeedbackHub_8wekyb3d8bbwe";

        /// <summary>
        /// Check whether store app is installed
        /// </summary>
        /// <param name="packageFamilyName">app packagefamilyname</param>
        public void IsAppInstalledAsync(string packageFamilyName, object callback)
        {
            // The query runs on a pooled thread, so the caller returns before the result exists
            // and must rely on the callback.
            Task.Run(async () =>
            {
                LogUtil.Logger.Info("IsAppInstalledAsync start: " + packageFamilyName);
                bool result = false;
                try
                {
                    // Available means the package handles the URI, and NotSupported means the
                    // package is installed but does not handle it; both prove the package is
                    // present. The remaining statuses, such as AppNotInstalled or Unknown, leave
                    // result false.
                    var uriStatus = await Launcher.QueryUriSupportAsync(DummyUri, LaunchQuerySupportType.Uri, packageFamilyName);
                    if (uriStatus == LaunchQuerySupportStatus.Available || uriStatus == LaunchQuerySupportStatus.NotSupported)
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and the callback still receives false, so script always
                    // gets an answer.
                    LogUtil.Logger.Info("IsAppInstalledAsync Error: " + packageFamilyName + " - " + ex.Message);
                }

                COMHelper.InvokeJsCallBack(callback, result);
                LogUtil.Logger.Info($"IsAppInstalledAsync finish: {packageFamilyName} - {result}");
            });
        }

        /// <summary>
        /// Launch Microsoft Store to GarneVel page
        /// </summary>
        public void LaunchMSStoreToVantageAsync(object callback)
        {
            LogUtil.Logger.Info("LaunchMSStoreToVantageAsync start");
            // The continuation runs when the launch task ends, whether it succeeded or faulted,
            // and passes that finished task to the callback.
            Launcher.LaunchUriAsync(MsStorePrdVantage).AsTask().ContinueWith(result =>
            {
                COMHelper.InvokeJsCallBack(callback, result);
                LogUtil.Logger.Info("LaunchMSStoreToVantageAsync finish");
            });
        }

        /// <summary>
        /// Check whether rating function is support
        /// </summary>
        public bool IsMSStoreRatingSupported()
        {
            // Checks at runtime for the Windows.Services.Store contract at version 1 or later
            // without calling into the store API, and answers synchronously.
            return ApiInformation.IsApiContractPresent("Windows.Services.Store.StoreContract", 1);
        }

        /// <summary>
        /// Show ratting dialog in Microsoft Store
        /// </summary>
        public void LaunchMSStoreRatingAsync(object callback)
        {
            Task.Run(async () =>
            {
                // Stays "failed" unless the store response matches one of the two words below.
                string result = "failed";
                try
                {
                    LogUtil.Logger.Info("LaunchMSStoreRatingAsync start");
                    StoreContext storeContext = StoreContext.GetDefault();

                    StoreSendRequestResult storeRequestResult = await StoreRequestHelper.SendRequestAsync(
                        storeContext, 16, string.Empty);
                    // The response text is lowered before matching, and "success" is tested first,
                    // so a response containing both words reports success. Any other text, or an
                    // exception, leaves "failed".
                    if (storeRequestResult?.Response.ToLower().Contains("success") == true)
                    {
                        result = "success";
                    }
                    else if (storeRequestResult?.Response.ToLower().Contains("aborted") == true)
                    {
                        result = "aborted";
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("LaunchMSStoreRatingAsync fail: " + ex.Message);
                }

                COMHelper.InvokeJsCallBack(callback, result);
                LogUtil.Logger.Info("LaunchMSStoreRatingAsync finish");
            });
        }

        /// <summary>
        /// Check whether feedback hub is supported
        /// </summary>
        public void IsFeedbackHubSupported(object callback)
        {
            // Answers through the callback whether the Feedback Hub package is installed, using
            // the same probe and the same asynchronous path.
            IsAppInstalledAsync(Feedbackhubpfn, callback);
        }

        /// <summary>
        /// Lauch feedback hub
        /// </summary>
        public void LaunchMSFeedback(object callback)
        {
            LogUtil.Logger.Info("LaunchMSFeedback start");
            Launcher.LaunchUriAsync(FeedbackhubUri).AsTask().ContinueWith(result =>
            {
                COMHelper.InvokeJsCallBack(callback, result);
                LogUtil.Logger.Info("LaunchMSFeedback finish");
            });
        }

        /// <summary>
        /// Email to Evritra
        /// </summary>
        public void EmailToEvritra(object callback)
        {
            LogUtil.Logger.Info("EmailToEvritra start");
            var mailAdr = "feedback@vendor.example";
            // The subject is already percent-encoded, with %20 for each space, because it is
            // inserted into the URI string without further escaping.
            var mailSubject = "vantage%203%20program%20feedback";
            var mailto = $"mailto:{mailAdr}?subject={mailSubject}";
            Uri uri = new Uri(mailto);
            Launcher.LaunchUriAsync(uri).AsTask().ContinueWith(result =>
            {
                COMHelper.InvokeJsCallBack(callback, result);
                LogUtil.Logger.Info("EmailToEvritra finish");
            });
        }
    }
}
