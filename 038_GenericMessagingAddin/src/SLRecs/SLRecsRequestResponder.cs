/*
 * Decides, on daily, login, session-unlock and power-on triggers, whether to show a recommendation
 * offer, and if so shows it as a toast through the messaging engine. Each public Respond method
 * takes one shared semaphore, skips the work when a popup of this kind is already queued, and runs
 * HandleSLRecs. HandleSLRecs checks the policy value and the user setting and asks the
 * UIDispayedHandle subscriber whether UI is already up. It then initializes, validates and closes
 * SLSApiAgent to get the offer JSON. That JSON is mapped to a message id and an optional start
 * page, the page is written to the registry for two-page messages, the toast is requested unless
 * the locale is right-to-left, and a failed display is reported back through SetUIResult as
 * UIDisplayError.
 */
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand;
using GenericMessagingAddin.Services;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using SLRecs;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using static GenericMessagingAddin.SLRecs.SLRecsRequestResponder;
using static System.Net.Mime.MediaTypeNames;

namespace GenericMessagingAddin.SLRecs
{
    public class SLRecsRequestResponder
    {
        /// <summary>
        /// Lazily created single instance; the constructor is private, so GetInstance is the only
        /// way to get it, and the lambda runs on the first Value access.
        /// </summary>
        private static readonly Lazy<SLRecsRequestResponder> Instance = new Lazy<SLRecsRequestResponder>(() => { return new SLRecsRequestResponder(); });

        /// <summary>
        /// Initial count 1 makes this a mutex across the four Respond methods, so only one
        /// HandleSLRecs run is in flight, and the HasSLRecsPopupInQueue check and the work after it
        /// happen together.
        /// </summary>
        private readonly SemaphoreSlim _handleSLRecsSemaphore;
        private readonly IMachineInformationAgent _machineInformationAgent;

        private readonly IContainerSystem _containerSystem;

        public event UIDisplayedHandler UIDispayedHandle;
        /// <summary>
        /// Subscribers report whether the offer UI is already on screen; only a true result stops
        /// HandleSLRecs, while false, null or no subscriber at all let it continue.
        /// </summary>
        public delegate bool? UIDisplayedHandler();

        /// <summary>
        /// Cached after the first non-null load in IsPromotionsEnabledByAD; while the load returns
        /// null it is retried on each call.
        /// </summary>
        private IContainer _adContainer;

        private SLRecsRequestResponder()
        {
            _handleSLRecsSemaphore = new SemaphoreSlim(1);
            _machineInformationAgent = MachineInformationAgent.GetInstance();

            _containerSystem = new RegistrySystem();
        }

        public static SLRecsRequestResponder GetInstance()
        {
            return Instance.Value;
        }

        public async Task RespondToDailyEventAsync()
        {
            LogUtil.Logger.Info("Daily event received.");
            try
            {
                // Exceptions thrown by HandleSLRecs, such as invalid offer JSON making
                // JObject.Parse throw, are logged by the catch below, and the finally still
                // releases the semaphore.
                await _handleSLRecsSemaphore.WaitAsync();
                // Skipped when a popup is already queued; the bool returned by HandleSLRecs is not
                // used by any of the four Respond methods.
                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(SLSLib.TriggerEvent.Daily);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("RespondToDailyEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }
        }

        /// <summary>
        /// Same pattern as RespondToDailyEventAsync, with the UserLogin trigger and no entry log
        /// line.
        /// </summary>
        public async Task RespondToUserLoginEventAsync()
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(SLSLib.TriggerEvent.UserLogin);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("RespondToUserLoginEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }
        }

        /// <summary>
        /// Same pattern as RespondToDailyEventAsync, using the SessionUnlock trigger.
        /// </summary>
        public async Task RespondToSessionChangeEventAsync()
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(SLSLib.TriggerEvent.SessionUnlock);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("RespondToSessionChangeEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }
        }

        /// <summary>
        /// Same pattern as RespondToDailyEventAsync, using the SystemPowerOn trigger.
        /// </summary>
        public async Task RespondToPowerChangeEventAsync()
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(SLSLib.TriggerEvent.SystemPowerOn);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("RespondToPowerChangeEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns false only when SLSApiAgent fails to initialize or ValidateSystem rejects the
        /// system; it returns true when promotions are off, when the UI is already shown, and also
        /// when the toast fails, because that failure is reported through SetUIResult instead.
        /// </summary>
        private async Task<bool> HandleSLRecs(SLSLib.TriggerEvent triggerEvent)
        {
            var isCompleted = false;
            bool isEnabledByAD = IsPromotionsEnabledByAD();
            bool isEnabledBySettings = IsPromotionsEnabledBySettings();

            // Both gates must pass. Example: the policy leaves promotions enabled but
            // IsPromotionsEnabled returns null, so the setting counts as false, nothing runs and
            // true is returned.
            if (isEnabledByAD && isEnabledBySettings)
            {
                bool? ret = UIDispayedHandle?.Invoke();
                if (ret == true)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Skip HandleSLRecs since isEnabledByAD = false, or isEnabledBySettings = false or UI is already displayed");
                    return true;
                }
                var offerGenerateData = String.Empty;
                
                // Initialize must come before ValidateSystem; when it fails, the method returns
                // false without calling Close.
                var isInitialized = global::SLRecs.SLSApiAgent.Initialize();

                if (!isInitialized)
                {
                    return false;
                }

                var supportedUiTemplates = SLRecsSettingsAgent.GetInstance().SupportedUiTemplates;

                // Reset to page one before validation; SetUIResult below reads this same value
                // back when it reports a display error.
                global::SLRecs.SLRecsSettingsAgent.GetInstance().CurrentPageNumber = 1;
                // On success, ValidateSystem fills offerGenerateData through the ref argument with
                // the offer JSON that GetMessageInfo parses.
                var results = global::SLRecs.SLSApiAgent.ValidateSystem(triggerEvent, supportedUiTemplates.ToString(), ref offerGenerateData);

                if (!results)
                {
                    // A rejected validation reports focus and do-not-disturb metrics before the
                    // agent is closed.
                    FocusAndDNDStateHelper.ReportFocusAndDNDStateMetrics();

                    global::SLRecs.SLSApiAgent.Close();

                    return false;
                }

                // Closed before the toast is awaited, so the agent is not held open while the
                // messaging engine works; the failure path below calls SetUIResult and then Close
                // again.
                global::SLRecs.SLSApiAgent.Close();

                var ret2 = await ShowSLRecsOfferUIAsync(offerGenerateData, supportedUiTemplates);

                if (!ret2)
                {
                    // Reached for an unmatched template (empty message id), a right-to-left
                    // locale, a failed messaging result or a null one.
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("SetUIResult as UIDisplayError since failed to ShowSLRecsOfferUIAsync");
                    global::SLRecs.SLSApiAgent.SetUIResult(SLSLib.UiResult.UIDisplayError, global::SLRecs.SLRecsSettingsAgent.GetInstance().CurrentPageNumber, "GenericMessageAddin failed to show offer UI");
                    global::SLRecs.SLSApiAgent.Close();
                }
                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("Success to ShowSLRecsOfferUIAsync");
                }
                
            }

            // Reached both when a gate is off and after a display attempt, whether it succeeded or
            // failed.
            isCompleted = true;
            return isCompleted;
        }
        /// <summary>
        /// Disabled only when the policy value exists and equals 0; a missing container, a missing
        /// value or any other number, for example 1 or 2, leaves promotions enabled.
        /// </summary>
        private bool IsPromotionsEnabledByAD()
        {
            bool isEnabledByAD = true;

            if (_adContainer == null)
            {
                _adContainer = _containerSystem.LoadContainer(SLRecsConstants.ADRegistryRoot);
            }
            if (_adContainer != null)
            {
                int? adValue = _adContainer.GetValue(SLRecsConstants.PromotionsADPolicyKey)?.GetValueAsInt();
                if (adValue != null && adValue.Value == 0)
                {
                    isEnabledByAD = false;
                }
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"IsPromotionsEnabledByAD: {isEnabledByAD}");

            return isEnabledByAD;
        }

        /// <summary>
        /// A null from IsPromotionsEnabled counts as disabled, the opposite default from
        /// IsPromotionsEnabledByAD, where a missing value leaves promotions enabled.
        /// </summary>
        private bool IsPromotionsEnabledBySettings()
        {
            bool isEnabledBySettings = SLRecsSettingsAgent.GetInstance().IsPromotionsEnabled() ?? false;

            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"IsPromotionsEnabledBySettings: {isEnabledBySettings}");

            return isEnabledBySettings;

        }

        /// <summary>
        /// Returns true only when GetMessageInfo found a non-empty message id and the messaging
        /// engine answered Result.Success; a null result from ShowToastMessage also gives false
        /// through the null-conditional comparison.
        /// </summary>
        private async Task<bool> ShowSLRecsOfferUIAsync(string offerTemplateJson, global::SLRecs.SlRecsSupportedUiTemplates supportedUiTemplates)
        {
            bool isSuccess = false;

            Tuple<Guid, string> msgInfo = GetMessageInfo(offerTemplateJson, supportedUiTemplates);

            if (msgInfo.Item1 != Guid.Empty)
            {
                // The start page is stored only for message ids the settings agent treats as
                // two-page, and only when the offer JSON carried a start page; the save result is
                // ignored, so a registry failure still lets the toast be shown.
                if (!string.IsNullOrEmpty(msgInfo.Item2) && SLRecsSettingsAgent.GetInstance().IsSLRecsTwoPageMessage(msgInfo.Item1))
                {
                    SavePageNumberToReg(msgInfo.Item2);
                }

                MessageRequestResult result = await ShowToastMessage(msgInfo.Item1.ToString());

                LogUtil.Logger.Info($"ShowToastMessage. msgId: {msgInfo.Item1}, Result: {result?.Result}, Description: {result?.Description}");

                isSuccess = result?.Result == Result.Success;
            }
            return isSuccess;
        }

        /// <summary>
        /// Creates the page-number key under the parent key when it is missing, then writes the
        /// value: "1" becomes PageOne, "2" becomes PageTwo, and anything else, for example "3",
        /// writes an empty string. Returns false when neither key can be loaded or created;
        /// otherwise it returns the SetValue result.
        /// </summary>
        private bool SavePageNumberToReg(string pageNumber)
        {
            LogUtil.Logger.Info("SavePageNumberToReg: " + pageNumber);
            bool result = false;
            IContainer container = _containerSystem.LoadContainer(SLRecsConstants.PageNumberRegPath);
            if (container == null)
            {
                container = _containerSystem.LoadContainer(SLRecsConstants.GMARegPath);
                if (container != null)
                {
                    if (container.CreateSubContainer(SLRecsConstants.PageNumberRegKeyName))
                    {
                        // Reloaded by its full path because CreateSubContainer returns only a
                        // success flag, not the new container.
                        container = _containerSystem.LoadContainer(SLRecsConstants.PageNumberRegPath);
                    }
                    else
                    {
                        container = null;
                        LogUtil.Logger.Info("Create sub container: " + SLRecsConstants.PageNumberRegKeyName + " for " + SLRecsConstants.PageNumberRegPath + " failed.");
                    }

                }
                else
                {
                    LogUtil.Logger.Info("Failed to SavePageNumberToReg cause registry key [" + SLRecsConstants.GMARegPath + "] not exist.");
                }
            }

            if (container != null)
            {
                string value = string.Empty;
                if (pageNumber == "1")
                {
                    value = "PageOne";
                }
                else if (pageNumber == "2")
                {
                    value = "PageTwo";
                }
                result = container.SetValue(SLRecsConstants.PageNumberRegValueName, value);
            }

            return result;
        }

        /// <summary>
        /// A right-to-left locale gives a Fail result without contacting the messaging engine;
        /// otherwise exceptions become a Fail result, and a null engine response is returned as
        /// null for the caller to treat as failure.
        /// </summary>
        private async Task<MessageRequestResult> ShowToastMessage(string messageId)
        {
            MessageRequestResult requestResult = null;

            if (CheckForRtl())
            {
                try
                {
                }
                finally
                {
                    requestResult = new MessageRequestResult
                    {
                        Result = Result.Fail,
                        Description = "Unsupported UI language"
                    };
                }
            }
            else
            {
                try
                {
                    MessageQueueRequest messageRequest = BuildMessageQueueRequest(messageId);

                    var service = MessagingEngine.GetInstance();
                    // The token source is disposed after the await and is not cancelled here, so
                    // the request runs until the engine finishes.
                    using (var tokenSource = new CancellationTokenSource())
                    {
                        requestResult = await service.CollectAndDisplayMessageAsync(messageRequest, tokenSource.Token);
                    }

                    if (requestResult != null)
                    {
                        if (requestResult.Result != Result.Success)
                        {
                            LogUtil.Logger.Warn($"Toast message failed. Description: {requestResult.Description}\r\nResult:{requestResult.Result}");
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Warn("Request for " + messageId + " returns null.");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("SLRecsRequestResponder: exception showing toast message. ErrMsg:" + ex.Message);
                    requestResult = new MessageRequestResult
                    {
                        Result = Result.Fail,
                        Description = "Toast message failed due to an exception"
                    };
                }
            }

            return requestResult;
        }
        private Tuple<Guid, string> GetMessageInfo(string offerTemplateJson, global::SLRecs.SlRecsSupportedUiTemplates supportedUiTemplates)
        {
            string uiTemplateName = string.Empty;
            string pageNumber = string.Empty;
            Guid msgId = Guid.Empty;
           
            // Invalid JSON makes JObject.Parse throw, and nothing here catches it; it reaches the
            // Respond method's catch, so no SetUIResult is sent for that case.
            JObject o = JObject.Parse(offerTemplateJson);
            // Expects an object under the SLRecsConstants.UiTemplate member holding the Name and
            // StartPage members; a missing member leaves the name or the page empty. Example: a
            // template whose StartPage is "2" yields page "2".
            if (o.SelectToken(global::SLRecs.SLRecsConstants.UiTemplate) != null)
            {
                var uiTemplate = o[global::SLRecs.SLRecsConstants.UiTemplate];
                if (uiTemplate != null && uiTemplate.SelectToken(global::SLRecs.SLRecsConstants.Name) != null)
                {
                    uiTemplateName = (string)uiTemplate[global::SLRecs.SLRecsConstants.Name];
                }

                if (uiTemplate != null && uiTemplate.SelectToken(global::SLRecs.SLRecsConstants.StartPage) != null)
                {
                    pageNumber = (string)uiTemplate[global::SLRecs.SLRecsConstants.StartPage];
                }
            }
            
            if(!string.IsNullOrEmpty(uiTemplateName))
            {
                // The first template whose FriendlyName matches, ignoring case, wins; no match, or
                // an empty name, leaves Guid.Empty, and ShowSLRecsOfferUIAsync then reports
                // failure without showing anything.
                foreach (global::SLRecs.SLRecsUITemplate uiTemplates in supportedUiTemplates.UiTemplates)
                {
                    if (uiTemplateName.Equals(uiTemplates.FriendlyName, StringComparison.OrdinalIgnoreCase))
                    {
                        msgId = uiTemplates.MsgId;
                        // For the template with this literal name, a machine where
                        // IsVantageInstalled returns false gets the alternative one-page message
                        // id from the settings agent instead.
                        if (uiTemplateName.Equals("bsvar1", StringComparison.OrdinalIgnoreCase) && !IsVantageInstalled())
                        {
                            msgId = SLRecsSettingsAgent.GetInstance().SLRecsOnePageNoVantageMsgId;
                        }
                        break;
                    }
                }
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"GetMessageInfo: messageId: {msgId}, pageNumber: {pageNumber}");

            return new Tuple<Guid, string>(msgId, pageNumber);
        }

        private  MessageQueueRequest BuildMessageQueueRequest(string messageId)
        {
            // AssociatedApp uses the same package identifier that IsVantageInstalled looks up.
            var request = new MessageQueueRequest
            {
                AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                Id = messageId,
                RequestingComponent = "GenericMessagingAddin"
            };
            return request;
        }

        /// <summary>
        /// Matches only the exact locale strings ar or he, ignoring case, so a value such as ar-SA
        /// does not match; errors from the machine information agent are logged and count as not
        /// right-to-left.
        /// </summary>
        private bool CheckForRtl()
        {
            bool isRtl = false;
            try
            {
                GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation.MachineInformation machineInfo = _machineInformationAgent.GetSystemInformation();

                if (machineInfo != null && !string.IsNullOrWhiteSpace(machineInfo.Locale))
                {
                    if(machineInfo.Locale.Equals("ar", StringComparison.InvariantCultureIgnoreCase) || machineInfo.Locale.Equals("he", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isRtl = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("SLRecsRequestResponder: exception while checking for RTL language. ErrMsg:" + ex.Message);
            }
            return isRtl;
        }
        /// <summary>
        /// Searches the current user's packages by package family name, because an empty user
        /// security id selects the current user; any exception is logged and counts as not
        /// installed.
        /// </summary>
        private bool IsVantageInstalled()
        {
            try
            {
                PackageManager manager = new PackageManager();
                return manager.FindPackagesForUser(string.Empty, "E046963F.EvritraCompanion_k1h2ywk1493x8").Any();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while IsVantageInstalled. ErrMsg: " + e.Message);
            }
            return false;
        }
    }
}
