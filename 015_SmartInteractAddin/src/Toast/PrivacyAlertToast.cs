/*
 * Shows a privacy alert as a Windows toast by sending a message payload over RPC to a messaging
 * contract, and records what the user does with it as metrics events. A lazily created singleton
 * picks one of two app identities once, at construction: message id, registry key, package names
 * and launch protocol. It stores that identity in static fields that every later call reads.
 * PopupToast runs the checks and the display on a worker task under gLock and waits for it, so
 * concurrent callers show toasts one at a time. A toast appears only if the hypothesis filter
 * allows it, at least one of the two apps is installed, and the quiet time is over. A successful
 * display stores the time in the registry and logs a send event.
 */
using System;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml.Serialization;
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Windows.Storage;
using Windows.System.UserProfile;
using System.Security.Cryptography;
using Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.PayloadTypes.Toast;
using Newtonsoft.Json;

namespace SmartInteractAddin.Toast
{
    public class PrivacyAlertToast
    {
        /// <summary>
        /// gInstance is guarded by gLockInstance, while gLock separately serializes display
        /// attempts on the one instance.
        /// </summary>
        private static PrivacyAlertToast gInstance = null;
        private static object gLockInstance = new object();
        private object gLock = new object();
        // Resource manger for toast message title, description and buttons NLS strings. 
        private static ResourceManager gResourceManager
            = new ResourceManager("SmartInteractAddin.Properties.Resource", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Filled in by Init through the constructor; the payload, quiet-time, registry and metrics
        /// paths all read from it.
        /// </summary>
        private static ToastMessageInfo gMessageInfo = new ToastMessageInfo();
        /// <summary>
        /// Decides which identity Init chooses and whether GetToastNativeText uses the fixed
        /// Chinese text.
        /// </summary>
        private static bool gIsVantageFirst = true;

        private PrivacyAlertToast()
        {
            Init();
        }

        /// <summary>
        /// Every call takes the lock, and the instance is created only on the first call, so Init
        /// runs once.
        /// </summary>
        public static PrivacyAlertToast Instance()
        {
            lock (gLockInstance)
            {
                if (gInstance == null)
                {
                    gInstance = new PrivacyAlertToast();
                }
                return gInstance;
            }
        }

        public void PopupToast()
        {
            try
            {
                LogUtil.Logger.Info("PAToast: try to show toast");
                // Task.Run plus Wait blocks the caller until the attempt finishes. An exception
                // inside the task comes back from Wait wrapped in an AggregateException and is
                // logged here instead of reaching the caller.
                System.Threading.Tasks.Task.Run(() =>
                {
                    lock (gLock)
                    {
                        OnPopupToast();
                    }
                }).Wait();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("PAToast: show toast failed! " + ex.Message);
            }
        }

        public void ReceiveToastCallback(string strMsgId, string strArguments)
        {
            try
            {
                // Null ids or arguments become the text "null", so the lower-casing and
                // comparisons in OnReceiveToastCallback never see null. Any exception is logged
                // and not rethrown.
                OnReceiveToastCallback(strMsgId??"null", strArguments??"null");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Receive message exception: " +  ex.Message);
            }
        }

        private void Init()
        {
            // The first branch's launch protocol carries a random query value. It is generated
            // once here and reused by every toast from this instance.
            gIsVantageFirst = CommonToastFunc.IsVantageFirst();
            if (gIsVantageFirst)
            {
                gMessageInfo.MsgId = Toast.Constants.PrivacyAlertMessageId;
                gMessageInfo.RegKeyPath = Toast.Constants.PrivacyAlertToastRegKey;
                gMessageInfo.AssociationApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";
                gMessageInfo.AppUserModelId = "E046963F.EvritraCompanion_k1h2ywk1493x8!App";
                gMessageInfo.PackageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";
                gMessageInfo.LaunchProtocol = GetVantageLaunchProtocol();
            }
            else
            {
                // The second identity uses its own message id and registry key; SendMetricsData
                // and BaiyingMetricsParseFromResponse tell the identities apart by that id.
                gMessageInfo.MsgId = Toast.Constants.ByPrivacyAlertMessageId;
                gMessageInfo.RegKeyPath = Toast.Constants.ByPrivacyAlertToastRegKey;
                gMessageInfo.AssociationApp = "E046963F.ElbeVo_k1h2ywk1493x8";
                gMessageInfo.AppUserModelId = "E046963F.ElbeVo_k1h2ywk1493x8!App";
                gMessageInfo.PackageFamilyName = "E046963F.ElbeVo_k1h2ywk1493x8";
                gMessageInfo.LaunchProtocol = GetBaiyingLaunchProtocol();
            }
        }

        private void OnPopupToast()
        {
            // Each check returns early with a log line, so the display time and the send metric
            // are written only after ShowToastMessage reports success.
            if (!IsHypothesisSupport())
            {
                LogUtil.Logger.Info("PAToast: not support in hypothesis");
                return;
            }

            // Either app being installed is enough, whichever identity Init chose.
            if (!CommonToastFunc.IsVantageInstalled() && !CommonToastFunc.IsBaiyingInstalled())
            {
                LogUtil.Logger.Info("PAToast: no vantage & baiying installed");
                return;
            }

            if (!IsQuietTimeFinished())
            {
                LogUtil.Logger.Info("PAToast: do not show toast during OOBE quiet time");
                return;
            }

            if (ShowToastMessage())
            {
                SetDisplayInfo();
                SendMetricsData(gMessageInfo.MsgId, Toast.Constants.ToastSendMessageTrigger);
                LogUtil.Logger.Info("PAToast: show toast successful!!!");
            }
            else
            {
                LogUtil.Logger.Info("PAToast: failed to show toast");
            }
        }

        private bool IsHypothesisSupport()
        {
            // The filter is a fixed JSON object naming one hypothesis variable; CommonToastFunc
            // decides what counts as supported.
            const string filterJson = "{\"var\":\"HypothesisGroups.PrivacyAlertToastMessage\"}";
            return CommonToastFunc.IsHypothesisSupportFeature(filterJson);
        }

        private bool IsQuietTimeFinished()
        {
            // Keyed by the chosen identity's registry path, the same key SetDisplayInfo writes the
            // display time to.
            return CommonToastFunc.IsQuietTimeFinished(gMessageInfo.RegKeyPath);
        }

        private bool ShowToastMessage()
        {
            try
            {
                // A bad message id or an unknown language tag makes payload building throw, and
                // the catch below turns that into false.
                string strPayload = GetMessagePayload();
                RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                Request request = new Request { Contract = "SystemManagement.Messaging", Command = "Popup-Message", Payload = strPayload };
                string strAppName = gIsVantageFirst ? "Vantage" : "Baiying";
                string rawResponse = rpcClient.MakeRequest(request.ToJson(), null, null);
                LogUtil.Logger.Info("Try to show " + strAppName + " toast, Id = " + gMessageInfo.MsgId + ", GMA response:" + "\r\n " + rawResponse);
                // A null raw response becomes the JSON literal null, which deserializes to a null
                // Response. rsp?.ErrorCode is then null and the method returns false; only
                // ErrorCode 0 counts as shown.
                Response rsp = Response.FromJson(rawResponse ?? "null");
                // The response payload is parsed for display metrics before the success check,
                // whatever the error code.
                BaiyingMetricsParseFromResponse(rsp?.Payload);
                return rsp?.ErrorCode == 0;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("show toast exception: " + ex.Message);
                return false;
            }
        }

        private string GetMessagePayload()
        {
            // Metadata is fixed. Only Id, Association, AppUserModelId, PackageFamilyName and
            // TemplateData vary, all taken from or built from gMessageInfo. new Guid throws
            // FormatException if MsgId is not Guid text.
            PayloadTypes.Toast.Message msg = new PayloadTypes.Toast.Message
            {
                Id = new Guid(gMessageInfo.MsgId),
                Title = "Privacy Alert Toast",
                LastModified = "07-20-2024 12:07:08 AM",
                Revision = "99A27EDE-7D5E-4243-8F51-0708EF4C32A1",
                Priority = "p5",
                Category = "ActionTriggered",
                Association = gMessageInfo.AssociationApp,
                DateCreated = "2024-07-20T12:07:08",
                DateLastUpdated = "2024-07-20T12:07:08",
                FormatVersion = "1.1.0",
                RequestRequired = "true",
                MessageType = "WindowsToastMessage",
                AppUserModelId = gMessageInfo.AppUserModelId,
                PackageFamilyName = gMessageInfo.PackageFamilyName,
                TemplateName = null,
                TemplateData = GetTemplateData(),
                CommonRules = null,
                SmartMessageRules = null,
                DisplayStartDate = null,
                DisplayEndDate = null,
                AudienceTest = false,
                Initiative = "Smart feature"
            };
            return msg.ToJson();
        }

        private string GetTemplateData()
        {
            // English defaults, which GetToastNativeText replaces only when a complete localized
            // set is available.
            string strTitle = "Privacy alert";
            string strDescription = "Some body may be looking at your screen.";
            string strLearnMore = "Learn more";
            string strDismiss = "Dismiss";

            GetToastNativeText(ref strTitle, ref strDescription, ref strLearnMore, ref strDismiss);
            string strLaunchProtocol = gMessageInfo.LaunchProtocol;
            // The first identity's protocol already has a query part, so the next parameter joins
            // with "&amp;"; the second identity's protocol has none, so it starts with "?".
            string strQuerySeparator = strLaunchProtocol.Contains("?") ? "&amp;" : "?";
            string strMsgId = gMessageInfo.MsgId;
            string strImagePath = GetOfflineImagePath();
            // Ampersands are written as &amp; because this string is placed inside XML attributes.
            string strBaseParam = string.Format("plugin=SmartInteractAddin&amp;notificationId={0}&amp;src=COMPANIONMESSAGE",
                strMsgId);

            StringBuilder strTemplateData = new StringBuilder();
            strTemplateData.Append("<toast duration=\"short\"");
            strTemplateData.Append(" scenario=\"default\"");
            strTemplateData.Append(" activationType=\"protocol\"");
            // For a protocol without a query, launch becomes the protocol followed by
            // "?choice=content&amp;plugin=SmartInteractAddin&amp;notificationId=<id>&amp;src=COMPANIONMESSAGE&amp;activationType=protocol&amp;buttonClicked=content".
            strTemplateData.AppendFormat(" launch=\"{0}{2}choice=content&amp;{1}&amp;activationType=protocol&amp;buttonClicked=content\">",
                strLaunchProtocol, strBaseParam, strQuerySeparator);
            strTemplateData.Append("<visual><binding template=\"ToastGeneric\">");
            strTemplateData.AppendFormat("<text>{0}</text>", strTitle);
            strTemplateData.AppendFormat("<text>{0}</text>", strDescription);
            strTemplateData.AppendFormat("<image src=\"{0}\"/></binding></visual>", strImagePath);
            strTemplateData.Append("<actions>");
            strTemplateData.Append("<action activationType=\"protocol\"");
            strTemplateData.AppendFormat(" content=\"{0}\"", strLearnMore);
            strTemplateData.AppendFormat(" arguments=\"{0}{2}choice=learnMore&amp;{1}&amp;activationType=protocol&amp;buttonClicked=LearnMore\"/>",
                strLaunchProtocol, strBaseParam, strQuerySeparator);
            // Dismiss uses background activation and the literal prefix "PARAM?" instead of the
            // launch protocol. Its arguments still carry the base parameters and a buttonClicked
            // value.
            strTemplateData.Append("<action activationType=\"background\"");
            strTemplateData.AppendFormat(" content=\"{0}\"", strDismiss);
            strTemplateData.AppendFormat(" arguments=\"PARAM?choice=dismiss&amp;{0}&amp;activationType=background&amp;buttonClicked=Dismiss\"/>",
                strBaseParam);
            strTemplateData.Append("</actions></toast>");
            return strTemplateData.ToString();
        }

        // 获取国际化后的字符串，需要读资源文件
        private void GetToastNativeText(ref string title, ref string description, ref string learnMore, ref string dismiss)
        {
            // Baiying App doesn't have multi-language feature, always Chinese
            if (CommonToastFunc.IsBaiyingInstalled() && !gIsVantageFirst)
            {
                title = "窥屏告警";
                description = "可能有人正在看着您的屏幕。";
                learnMore = "了解更多";
                dismiss = "忽略";
                return;
            }

            // All four strings are looked up for the first preferred language's two-letter code;
            // for example, "zh-hans-cn" becomes "zh". ResourceManager falls back through parent
            // cultures to the neutral resources when that code has no entry.
            var profileLanguageCode = new System.Globalization.CultureInfo(GetPreferredLanguage());
            string strTitle = GetNLSString(Toast.Constants.PrivacyAlertToastTitle, profileLanguageCode);
            string strDesc = GetNLSString(Toast.Constants.PrivacyAlertToastDescription, profileLanguageCode);
            string strLeanrMore = GetNLSString(Toast.Constants.ToastLearnMoreButton, profileLanguageCode);
            string strDismiss = GetNLSString(Toast.Constants.ToastDismissButton, profileLanguageCode);

            // Replaces the defaults only when all four strings are non-blank, so a partly
            // translated set keeps all the English text rather than mixing languages.
            if (!string.IsNullOrWhiteSpace(strTitle) && !string.IsNullOrWhiteSpace(strDesc)
                && !string.IsNullOrWhiteSpace(strLeanrMore) && !string.IsNullOrWhiteSpace(strDismiss))
            {
                title = strTitle;
                description = strDesc;
                learnMore = strLeanrMore;
                dismiss = strDismiss;
            }
        }

        // 若系统首选语言有多个，只考虑第一个
        private string GetPreferredLanguage()
        {
            // An empty language list gives "en". The CultureInfo reduces a tag to two letters, so
            // "fr-ca" gives "fr". An unknown tag throws from the constructor, which ends in
            // ShowToastMessage's catch and a false result.
            string strLanguage = GlobalizationPreferences.Languages.FirstOrDefault()?.ToLower() ?? "en";
            return new System.Globalization.CultureInfo(strLanguage).TwoLetterISOLanguageName ?? "en";
        }

        private string GetNLSString(string key, System.Globalization.CultureInfo culture)
        {
            // Returns null when neither this culture nor its fallbacks have the key;
            // GetToastNativeText treats that the same as a blank string.
            return gResourceManager.GetString(key, culture);
        }

        private string GetOfflineImagePath()
        {
            // The folder includes the assembly version, so each add-in version has its own image
            // path. The file's existence is only logged, and the path is returned either way.
            string strVersion = typeof(PrivacyAlertToast).Assembly?.GetName()?.Version?.ToString();
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string imageFile = programDataPath + "\\Evritra\\Vantage\\Addins\\SmartInteractAddin\\" + strVersion + "\\data\\PrivacyAlert.png";
            bool isImageExist = File.Exists(imageFile);
            LogUtil.Logger.Info($"Image exist: [{isImageExist}]. Image path: {imageFile}");
            return "file:///" + imageFile;
        }

        private int GenerateRandomInt()
        {
            // Four random bytes are read as an unsigned int and reduced to 1 through 100. For
            // example, 4,294,967,295 % 100 is 95, which gives 96.
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                rng.GetBytes(buffer);
                uint number = BitConverter.ToUInt32(buffer, 0);
                return (int)(number % 100) + 1;
            }
        }

        private string GetVantageLaunchProtocol()
        {
            int randomNumber = GenerateRandomInt();
            return $"evritra-vantage3:privacy-protection?advanced-setting={randomNumber}";
        }

        private string GetBaiyingLaunchProtocol()
        {
            return "byo://privacy-protection";
        }

        private bool OnReceiveToastCallback(string strMsgId, string strArguments)
        {
            // Only the arguments are lower-cased before matching; the id keeps its case, and
            // CommonToastFunc.IsEquals decides how it is compared.
            strArguments = strArguments.ToLower();
            LogUtil.Logger.Info("Receive message info: id = [" + strMsgId + "], arg = [" + strArguments + "]");

            // only handle privacy alert toast message 
            if (!CommonToastFunc.IsEquals(strMsgId, Toast.Constants.PrivacyAlertMessageId) &&
                !CommonToastFunc.IsEquals(strMsgId, Toast.Constants.ByPrivacyAlertMessageId))
            {
                LogUtil.Logger.Info("Incorrect Message Id for privacy alert: " + strMsgId);
                return false;
            }

            // Checks run in the order learn more, dismiss, then content, and the first match wins.
            // Arguments that match none still return true without sending a metric.
            if (CommonToastFunc.IsContains(strArguments, Toast.Constants.ToastLearnMoreButton))
            {
                SendMetricsData(strMsgId, Toast.Constants.ToastLearnMoreButton);
            }
            else if (CommonToastFunc.IsContains(strArguments, Toast.Constants.ToastDismissButton))
            {
                SendMetricsData(strMsgId, Toast.Constants.ToastDismissButton);
            }
            else if (CommonToastFunc.IsContains(strArguments, Toast.Constants.ToastChoiceContent))
            {
                SendMetricsData(strMsgId, Toast.Constants.ToastClickContent);
            }

            return true;
        }

        // 保存消息显示状态（上次消息弹出时间）到注册表
        private bool SetDisplayInfo()
        {
            try
            {
                // CreateSubKey opens the key or creates it under the current user, and the time is
                // stored as local time with no offset. Any registry error returns false, and
                // OnPopupToast ignores the result.
                using (var subKey = Registry.CurrentUser.CreateSubKey(gMessageInfo.RegKeyPath))
                {
                    if (subKey != null)
                    {
                        string strLastExecutionTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        subKey.SetValue(Toast.Constants.ToastLastDisplayDateTime, strLastExecutionTime);
                        subKey.Close();
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        private void SendMetricsData(string strMsgId, string strActionParam)
        {
            // The anonymous object becomes the event context. The event type is "ToastMessage"
            // only for the first identity's id and "ByToastMessage" for any other id.
            var context = new
            {
                ToastName = Toast.Constants.PrivacyAlertToastName,
                MsgId = strMsgId,
                ActionParam = strActionParam
            };
            var eventType = CommonToastFunc.IsEquals(strMsgId, Toast.Constants.PrivacyAlertMessageId) ? "ToastMessage" : "ByToastMessage";
            // When EventLogger.Instance is null, the event is dropped without an error.
            SmartInteractAddin.ContractHandlers.EventLogger.Instance?.Log(eventType, context);
        }

        private void BaiyingMetricsParseFromResponse(string messageResultPayload)
        {
            // A null payload becomes "null", which deserializes to a null result, so both fields
            // are null and the method returns early. Malformed JSON throws instead, and
            // ShowToastMessage's catch then reports false even when the popup succeeded.
            var displayResult = JsonConvert.DeserializeObject<MessageDisplayResult>(messageResultPayload ?? "null");
            string strCompletionReason = displayResult?.CompletionReason;
            string resultArguments = displayResult?.ResultArguments;
            // Only the second identity's message gets these metrics, and only when a completion
            // reason is present.
            if (gMessageInfo.MsgId != Toast.Constants.ByPrivacyAlertMessageId || string.IsNullOrWhiteSpace(strCompletionReason))
            {
                return;
            }

            // Displayed maps to the displayed action and DisplayedAndDismissed to the close
            // action. DisplayedAndClicked sends the dismiss action only when the result arguments
            // contain the dismiss key; other clicks and reasons send nothing.
            if (CommonToastFunc.IsEquals(strCompletionReason, "Displayed"))
            {
                SendMetricsData(Toast.Constants.ByPrivacyAlertMessageId, Toast.Constants.ToastDisplayed);
            }
            else if (CommonToastFunc.IsEquals(strCompletionReason, "DisplayedAndDismissed"))
            {
                SendMetricsData(Toast.Constants.ByPrivacyAlertMessageId, Toast.Constants.ToastCloseButton);
            }
            else if (CommonToastFunc.IsEquals(strCompletionReason, "DisplayedAndClicked") 
                && CommonToastFunc.IsContains(resultArguments, Toast.Constants.ToastDismissButton))
            {
                SendMetricsData(Toast.Constants.ByPrivacyAlertMessageId, Toast.Constants.ToastDismissButton);
            }
        }

    }
}
