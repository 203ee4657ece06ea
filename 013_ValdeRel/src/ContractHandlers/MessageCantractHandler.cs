/*
 * Builds Windows toast notifications and sends them as "Popup-Message" requests on the
 * "SystemManagement.Messaging" contract through one shared RPC client. Callers either pass a plain
 * message or JSON (NormalToastMessaage, ToastMessaage), or trigger the activity path, where
 * SystemToastBusiness fetches a dialog list from the gateway and ShowSystemToast checks each item
 * against a status record kept in user app data under "toast-{id}" before handing it to
 * ToastMessaage. CombineActiveAction appends the toast id to each button action, and
 * ToastCallbackCommand later reads that id back from the activation string to update the same
 * record. Exposure, click and close results are posted as tracking data.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.Env;
using ValdeRel.FuncLogic;
using ValdeRel.GlobalData;
using ValdeRel.Models;
using ValdeRel.Models.Enums;
using ValdeRel.Models.SystemToast;
using ValdeRel.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace ValdeRel.ContractHandlers
{
    public class MessageCantractHandler
    {
        /// <summary>
        /// Shared by every send path in this class.
        /// </summary>
        private static readonly GarneVel.RpcClient RpcClient = new GarneVel.RpcClient("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// Name of the custom event fired after each ToastMessaage call, whatever the reply.
        /// </summary>
        private const string ToastMessageEventName = "ToastMessageEvent";
        /// <summary>
        /// Used as the Aumid of both payload builders.
        /// </summary>
        const string appName = @"E046963F.ElbeVo_k1h2ywk1493x8!App";
        /// <summary>
        /// ErrorCode is 0 here whatever happened inside ShowToastMessage; Payload is whatever that
        /// call left in Data, which is the raw RPC reply on success.
        /// </summary>
        public static Response NormalToastMessaage(string payload, Action<Response> progressCallback = null)
        {
            var tresult = ShowToastMessage(payload);
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = tresult.Data,
                Type = ResponseType.Sync
            };
        }
        /// <summary>
        /// Puts the message into a one-text ToastGeneric template, escaped with
        /// SecurityElement.Escape because it is spliced into the XML as a string. Every call uses
        /// the same fixed Id.
        /// </summary>
        public static DataResult<string> ShowToastMessage(string message)
        {
            DataResult<string> result = new DataResult<string>();
            ToastPayload payload = new ToastPayload
            {
                Id = "8EC18B123227410E914E5AE30DA93835",
                Title = "ElbeVo",
                Category = "ActionTriggered",
                Association = "E046963F.ElbeVo_k1h2ywk1493x8",
                DateCreated = "2023-12-29T16:33:04",
                DateLastUpdated = "2023-12-29T16:35:10",
                FormatVersion = "1.1.0",
                RequestRequired = "true",
                MessageType = "WindowsToastMessage",
                Timespan = "3:0:00:00",
                Aumid = appName,
                Pfn = "E046963F.ElbeVo_k1h2ywk1493x8",
                TemplateName = null,
                TemplateData = "<toast launch=\"\"" + " duration=\" long\"><visual><binding template=\"ToastGeneric\">" + "<text>" + System.Security.SecurityElement.Escape(message) + "" + "</text></binding></visual></toast>"
            };
            // The ToastPayload is serialized to a JSON string and then embedded in the request's
            // own JSON, so the receiver sees it double-encoded.
            Request toasteRequest = new Request
            {
                Contract = "SystemManagement.Messaging",
                Command = "Popup-Message",
                Payload = JsonConvert.SerializeObject(payload)
            };
            // An RPC exception is swallowed, and result keeps its default Message and Data.
            try
            {
                string responsePayload = RpcClient.MakeRequest(toasteRequest.ToJson());
                result.Message = responsePayload;
                result.Data = responsePayload;
            }
            catch (Exception)
            {
            }
            return result;
        }

        //读取JSON转成ToastMessageInfo属性
        //根据ToastMessageInfo属性生成XML数据
        //MakeRequest发送XML数据
        public static Response ToastMessaage(string payload, Action<Response> progressCallback = null)
        {
            Logger.Info("ToastMessaage payload is " + payload);

            // Expects the ToastMessageInfo shape: title, body lines, action, btns, code,
            // notificationId and dataBaseId.
            ToastMessageInfo messageInfo = JsonConvert.DeserializeObject<ToastMessageInfo>(payload);

            DataResult<string> result = new DataResult<string>();
            // When notificationId is null, a fixed fallback Id is used instead.
            ToastPayload payload2 = new ToastPayload
            {
                Id = messageInfo.notificationId == null ? "54AF5040DA22411F92E9C9AA1084ADE7" : messageInfo.notificationId,
                Title = "ElbeVo",
                Category = "ActionTriggered",
                Association = "E046963F.ElbeVo_k1h2ywk1493x8",
                DateCreated = "2023-12-29T16:33:04",
                DateLastUpdated = "2023-12-29T16:35:10",
                FormatVersion = "1.1.0",
                RequestRequired = "true",
                MessageType = "WindowsToastMessage",
                Timespan = "3:0:00:00",
                Aumid = appName,
                Pfn = "E046963F.ElbeVo_k1h2ywk1493x8",
                TemplateName = null,
            };
            // TemplateData is set after the initializer because the XML is built from messageInfo.
            XmlDocument doc = CreateXml(messageInfo);
            payload2.TemplateData = doc.OuterXml;

            Request notifiRequest = new Request
            {
                Contract = "SystemManagement.Messaging",
                Command = "Popup-Message",
                Payload = JsonConvert.SerializeObject(payload2)
            };

            // Unlike ShowToastMessage, this call has no try here, so an RPC exception reaches the
            // caller. ShowSystemToast catches it per item.
            string responsePayload = RpcClient.MakeRequest(notifiRequest.ToJson());
            Logger.Info("ToastMessaage result is " + responsePayload);
            // The parsed reply's Payload is the completion JSON that BuryData reads.
            var response = Response.FromJson(responsePayload);
            Logger.Info($"ToastMessaage resutl is {response}");
            // Carries the original request and the raw reply, so listeners can match a result to
            // its NotificationId.
            ToastMessageEventData toastMessageEventData = new ToastMessageEventData
            {
                NotificationId = messageInfo.notificationId,
                Payload = payload,
                ToastResult = responsePayload
            };
            CommonHelper.FireCustomEvent(ToastMessageEventName, toastMessageEventData);

            // Confirmation and result tracking run only for messages that carry a dataBaseId.
            // ShowSystemToast never sets one, so its toasts skip this block.
            if (!string.IsNullOrEmpty(messageInfo.dataBaseId))
            {
                object param = new object[1] { messageInfo.dataBaseId };
                BaiyingHttpclient baiyingHttpclient = new BaiyingHttpclient();
                // The confirmation post is discarded rather than awaited, so the response returns
                // without waiting for it.
                _ = baiyingHttpclient.PostDataAsync("push-server/confirmWindowsNotification", param);
                if (!string.IsNullOrEmpty(response.Payload))
                {
                    // Started without awaiting, so its tracking post may finish after this method
                    // has returned.
                    BuryData(response.Payload, messageInfo);
                }
            }
            return response;
        }
        /// <summary>
        /// Maps CompletionReason to a result code and label. Dismissed gives "notifi_close". A
        /// click whose arguments equal messageInfo.action gives messageInfo.code. A click on a
        /// button gives that button's code and text. "Displayed", meaning timed out, and any other
        /// reason return without posting.
        /// </summary>
        private static async Task BuryData(string payload, ToastMessageInfo messageInfo)
        {
            BuringData buringData = new BuringData();
            string resultCode = string.Empty;
            string code = string.Empty;
            MessageResultDto messageResult = JsonConvert.DeserializeObject<MessageResultDto>(payload);
            if (messageResult.CompletionReason == "DisplayedAndDismissed")
            {
                resultCode = "notifi_close";
                code = "关闭";
            }
            else if(messageResult.CompletionReason == "DisplayedAndClicked")
            {
                // CreateXml writes messageInfo.action as the toast launch attribute, so a click on
                // the body reports that same string.
                if(messageResult.ResultArguments == messageInfo.action)
                {
                    resultCode = messageInfo.code;
                    code = "消息卡片";
                }
                else
                {
                    // Buttons are matched by action, which CreateXml wrote as each button's
                    // arguments attribute.
                    var btn = messageInfo.btns.FirstOrDefault(c => c.action == messageResult.ResultArguments);
                    if (btn == null)
                    {
                        // With no match, resultCode and code stay empty, and the tracking post
                        // below still goes out with those empty values.
                        Logger.Warn("Message DisplayedAndClicked ResultArguments is " + messageResult.ResultArguments + ",But no button action matches");
                    }
                    else
                    {
                        resultCode = btn.code;
                        code = btn.text;
                    }
                }
            }else if (messageResult.CompletionReason == "Displayed")
            {
                Logger.Info("BuryData is return,reason message is timeout, params is " + payload);
                return;
            }
            else
            {
                Logger.Info("BuryData is return params is " + payload);
                return;
            }
            // Never empty here, because BuryData is only called when dataBaseId is set.
            string resourceId = messageInfo.dataBaseId;
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                { "notificationId", messageInfo.notificationId},
                { "dataBaseId", messageInfo.dataBaseId}
            };
            await buringData.BaiyingTrackEventAsync(resultCode, code, resourceId, data);
        }

        /// <summary>
        /// Builds toast &gt; visual &gt; binding(ToastGeneric) with the title as the first text
        /// element and each body line as a further one, then an actions element with one protocol
        /// action per button, using the button text as content and its action as arguments.
        /// </summary>
        private static XmlDocument CreateXml(ToastMessageInfo dto)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement toast = doc.CreateElement("toast");
            toast.SetAttribute("launch", dto.action);
            // The launch value and every button's arguments are activated as protocol URIs.
            toast.SetAttribute("activationType", "protocol");
            toast.SetAttribute("duration", "long");

            XmlElement visual = doc.CreateElement("visual");
            toast.AppendChild(visual);

            XmlElement binding = doc.CreateElement("binding");
            binding.SetAttribute("template", "ToastGeneric");
            visual.AppendChild(binding);

            XmlElement text = doc.CreateElement("text");
            // InnerText escapes XML characters itself, so, unlike ShowToastMessage, no manual
            // escaping is needed.
            text.InnerText = dto.title;
            binding.AppendChild(text);

            // The body texts go into further text elements after the title text inside the
            // binding.
            if(dto.body != null)
            {
                foreach(string item in dto.body)
                {
                    XmlElement bodyText = doc.CreateElement("text");
                    bodyText.InnerText = item;
                    binding.AppendChild(bodyText);
                }
            }

            // Appended even when there are no buttons, which leaves an empty actions element.
            XmlElement actions = doc.CreateElement("actions");
            toast.AppendChild(actions);
            if(dto.btns != null)
            {
                foreach (ToastButton item in dto.btns)
                {
                    XmlElement action = doc.CreateElement("action");
                    action.SetAttribute("activationType", "protocol");
                    action.SetAttribute("content", item.text);
                    action.SetAttribute("arguments", item.action);
                    actions.AppendChild(action);
                }
            }
            doc.AppendChild(toast);
            return doc;
        }

        /// <summary>
        /// Blocks synchronously on the async business flow. Payload is the gateway JSON when toasts
        /// were shown and null otherwise, while ErrorCode is always 0.
        /// </summary>
        public static Response AppLauncherToastCommand(string payload, Action<Response> progressCallback = null)
        {
            string responseMsg = SystemToastBusiness(payload, progressCallback).GetAwaiter().GetResult();
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = responseMsg,
                Type = ResponseType.Sync
            };
        }
        /// <summary>
        /// The payload is read as milliseconds into the shared delay. int.TryParse writes 0 on
        /// failure, so a non-numeric payload sets the delay to zero; "30000" gives 30 seconds.
        /// </summary>
        public static Response SetToastBusinessDelay(string payload, Action<Response> progressCallback = null)
        {
            int.TryParse(payload, out _sytemToastDelayTime);
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = "ok",
                Type = ResponseType.Sync
            };
        }
        /// <summary>
        /// 1440 minutes is 24 hours, the shortest gap before a toast still marked toasted can be
        /// shown again.
        /// </summary>
        const double TotalMinutes = 1440;
        /// <summary>
        /// Default of 60000 ms, which is one minute. It is shared by all callers and changed by
        /// SetToastBusinessDelay.
        /// </summary>
        static int _sytemToastDelayTime = 60000;
        /// <summary>
        /// Waits when required, bails out under energy saver or the sensor-accessory power mode,
        /// fetches the activity list, reports it through progressCallback, and shows it.
        /// </summary>
        private static async Task<string> SystemToastBusiness(string command, Action<Response> progressCallback = null)
        {
            // One lock key per command value, released in finally on every path, including the
            // early returns.
            string uniqueKey = $"SystemToastBusiness-{command}";
            try
            {
                AddinHelper.TryLockAddin(uniqueKey, true);
                // Only an empty command or "AppLauncher" waits; "clear" and any other command run
                // at once.
                if (string.IsNullOrEmpty(command) || command == "AppLauncher")
                {
                    // 延迟任务
                    await Task.Delay(_sytemToastDelayTime);
                }
                Logger.Info("SystemToast start");
                // Both power checks return null before any network call is made.
                var energySaverStatus = QueryContractContractHandler.IsEnergySaverActive();
                Logger.Info($"current energy saver status is {energySaverStatus}");
                if (energySaverStatus)
                {
                    return null;
                }
                var powerMode = QueryContractContractHandler.GetCurrentPowerModeEnum();
                Logger.Info($"current powermode is {powerMode}");
                if (powerMode == PowerMode.EvritraSensorAccessory)
                {
                    return null;
                }

                using (var client = new BaiyingHttpclient())
                {
                    string url = GlobalSetting.GetConstUrl("/chatbot-server/guide/getActivityDialogList", GlobalServer.ShopPubGateWayUrl);
                    var res = await client.GetAsync(url);
                    var responseMsg = await res.Content.ReadAsStringAsync();
                    Logger.Info($"This SystemToast Response is {responseMsg} ");
                    var resultToastInfos = JsonConvert.DeserializeObject<GetwayApiResult<List<SystemToastInfo>>>(responseMsg);
                    // Success alone is not enough: Data must also hold at least one item, or the
                    // result is null.
                    if (resultToastInfos.Success && resultToastInfos.Data != null && resultToastInfos.Data.Count > 0)
                    {
                        // The raw gateway JSON goes out as a Cancelable progress update before any
                        // toast is shown.
                        progressCallback?.Invoke(new Response
                        {
                            ErrorCode = 0,
                            ErrorDesc = "Get SystemToast data succeed",
                            Payload = responseMsg,
                            Type = ResponseType.Cancelable
                        });
                        // ShowSystemToast waits 5 seconds after each item, so three items hold
                        // this call for at least 15 seconds.
                        await ShowSystemToast(resultToastInfos.Data, command);
                        return responseMsg;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, control falls through to the final return null.
                Logger.Error($"SystemToast error: {ex.Message}");
            }
            finally
            {
                AddinHelper.TryLockAddin(uniqueKey,false);
            }
            // Reached only after an exception, because every path through the try returns.
            Logger.Info("SystemToast end");
            return null;
        }

        /// <summary>
        /// For each item that has content and an id, "clear" wipes its stored record. Otherwise the
        /// stored status decides: finished and noShow are skipped for good, and toasted is skipped
        /// within 24 hours. Error, a missing record, or an older toasted record lead to a new
        /// display.
        /// </summary>
        private static async Task ShowSystemToast(List<SystemToastInfo> toastData, string command)
        {
            // Given a value up front so the catch log has something to show even before an item's
            // id is read.
            string toastKey = "toast-";
            foreach (var item in toastData)
            {
                try
                {
                    if (item?.content == null || string.IsNullOrEmpty(item?.id))
                    {
                        continue;
                    }
                    toastKey = $"toast-{item.id}";
                    // Lowercased because ToastCallbackCommand lowercases the whole activation
                    // string before building the same key.
                    toastKey = toastKey.ToLower();
                    if (command == "clear")
                    {
                        // 清除
                        CommonHelper.WriteUserAppData(toastKey, "");
                        continue;
                    }
                    // 读取本地存储，判断状态
                    ToastStorage existed = null;
                    string storageResult = CommonHelper.ReadUserAppData(toastKey);
                    if (!string.IsNullOrEmpty(storageResult))
                    {
                        existed = JsonConvert.DeserializeObject<ToastStorage>(storageResult);
                    }
                    if (existed != null)
                    {
                        if (existed.Status == ToastStatus.finished || existed.Status == ToastStatus.noShow)
                        {
                            Logger.Info($"toast {item.id} already {existed.Status}, skip this time.");
                            continue;
                        }
                        // A toast shown 10 hours ago gives 600 minutes, which is under 1440, so it
                        // is skipped. At 25 hours it gives 1500 and is shown again. A null
                        // LastShowTime becomes DateTime.MinValue, so the toast is always shown.
                        if (existed.Status == ToastStatus.toasted && (DateTime.Now - existed.LastShowTime.GetValueOrDefault()).TotalMinutes < TotalMinutes)
                        {
                            Logger.Info($"toast {item.id} is showing last time is existed.LastShowTime.GetValueOrDefault(), skip this time.");
                            continue;
                        }

                    }
                    if (item.content.buttons != null)
                    {
                        foreach (var buttonItem in item.content.buttons)
                        {
                            // With action "open?a=1", id "42" and activityCode "A7", this gives
                            // "open?a=1&toastId=42&popupid=A7".
                            buttonItem.actionCombination = CombineActiveAction(buttonItem.action, item.id, item.content?.activityCode);
                        }
                    }

                    // Saved as toasted before display, so the stored ToastInfo, including
                    // actionCombination, is there for ToastCallbackCommand to match clicks
                    // against.
                    existed = new ToastStorage
                    {
                        Status = ToastStatus.toasted,
                        LastShowTime = DateTime.Now,
                        Id = item?.id,
                        ToastInfo = item
                    };
                    string storageJson = JsonConvert.SerializeObject(existed);
                    CommonHelper.WriteUserAppData(toastKey, storageJson);

                    // 曝光
                    BuryInfo buryInfo = new BuryInfo(true)
                    {
                        pageName = "pc_notice_pop_up",
                        moduleName = "弹窗曝光",
                        type = "page",
                        resourceId = item.content?.activityCode,
                        from = "baiying_ai"
                    };
                    string buryId = null;
                    try
                    {
                        string buryResult = await buryInfo.BuryPost();
                        var result = JsonConvert.DeserializeObject<BaiyingResult<string>>(buryResult);
                        if (result.Data != null)
                        {
                            buryId = result.Data;
                        }
                    }
                    catch (Exception ex1)
                    {
                        Logger.Error($"BuryPost error: {ex1.Message}");
                    }
                    // 执行toast
                    ToastMessageInfo toastMessageInfo = new ToastMessageInfo()
                    {
                        title = item.content.content,
                        code = item.content.activityCode,
                        notificationId = item.id,
                        btns = new List<ToastButton>()
                    };
                    if (item.content.buttons != null)
                    {
                        foreach (var btnItem in item.content.buttons)
                        {
                            // Uses the combined action, so each button's arguments carry the
                            // toastId that ToastCallbackCommand extracts.
                            string actionUrl = btnItem.actionCombination;
                            toastMessageInfo.btns.Add(new ToastButton
                            {
                                action = actionUrl,
                                code = btnItem.type,
                                text = btnItem.text
                            });
                        }
                    }
                    var toastResult = ToastMessaage(JsonConvert.SerializeObject(toastMessageInfo));
                    // ToastMessaage's ErrorCode comes from the parsed RPC reply.
                    if (toastResult.ErrorCode == 0)
                    {
                        // toast成功
                        if (!string.IsNullOrEmpty(buryId))
                        {
                            // 新增-停留时间
                            BuryInfo.StayTime(new DataResult<string> { Success = true, Data = buryId });
                        }
                    }
                    else
                    {
                        Logger.Error($"ToastMessaage error toastKey:{toastKey}  response: {JsonConvert.SerializeObject(toastResult)}");
                        // An error status is not one of the skip states, so the item is tried
                        // again on the next run.
                        existed.Status = ToastStatus.error;
                        storageJson = JsonConvert.SerializeObject(existed);
                        CommonHelper.WriteUserAppData(toastKey, storageJson);
                    }

                    // GC
                    existed = null;
                    buryId = null;
                }
                catch (Exception ex)
                {
                    Logger.Error($"ToastMessaage error toastKey:{toastKey}  ex: {ex}");
                }
                finally
                {
                    // Runs after every item, including those left by continue inside the try, so
                    // even skipped items cost 5 seconds.
                    await Task.Delay(5 * 1000);
                }
            }
        }
        /// <summary>
        /// Appends the values as they are, with no URL encoding.
        /// </summary>
        private static string CombineActiveAction(string byoAction, string toastId, string popupId)
        {
            return byoAction + $"&toastId={toastId}" + $"&popupid={popupId}";
        }
        /// <summary>
        /// Reads the toast id out of the activation string, sets that toast's stored status to
        /// UpdateStatus, finds the clicked button and posts click tracking. Any failure returns
        /// ErrorCode 1.
        /// </summary>
        public static Response ToastCallbackCommand(string payload, Action<Response> progressCallback = null)
        {
            try
            {
                Logger.Info($"ToastCallbackCommand payload: {payload}");
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = "payload is null or empty",
                        Payload = null,
                        Type = ResponseType.Sync
                    };
                }
                var toastInfo = JsonConvert.DeserializeObject<ToastCallbackInfo>(payload);
                if(toastInfo == null)
                {
                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = "toastInfo is null",
                        Payload = null,
                        Type = ResponseType.Sync
                    };
                }
                string callbackinfo = toastInfo.ActiveAction;
                // Lowercased so the lowercase "toastid=" marker and the lowercased button actions
                // below can be matched.
                callbackinfo = callbackinfo.ToLower();
                if (string.IsNullOrWhiteSpace(callbackinfo))
                {
                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = "ActiveAction is null or empty",
                        Payload = null,
                        Type = ResponseType.Sync
                    };
                }
                // Pulls the id from between "toastid=" and "&". With CombineActiveAction's layout
                // "...&toastid=42&popupid=a7", that is "42".
                var results = CommonHelper.FinsStr(callbackinfo, "toastId=".ToLower(), "&", false);
                if (!results.Success || string.IsNullOrWhiteSpace(results?.Data))
                {
                    return new Response
                    {
                        ErrorCode = 1,
                        ErrorDesc = "toastId is not found in toastId= source string " + callbackinfo,
                    };
                }
                string receiveToastId = results.Data;
                // Same key format as ShowSystemToast, so the record written at display time is
                // found here.
                string toastKey = $"toast-{receiveToastId}".ToLower();
                string storageResult = CommonHelper.ReadUserAppData(toastKey);
                ToastStorage existed = null;
                if (!string.IsNullOrEmpty(storageResult))
                {
                    existed = JsonConvert.DeserializeObject<ToastStorage>(storageResult);
                }
                // With no stored record, a new one is built from the callback's own ToastInfo.
                // Otherwise only Status changes, and LastShowTime and ToastInfo are kept.
                if (existed == null)
                {
                    existed = new ToastStorage
                    {
                        Status = toastInfo.UpdateStatus,
                        Id = receiveToastId,
                        ToastInfo = toastInfo?.ToastInfo
                    };
                }else
                    existed.Status = toastInfo.UpdateStatus;
                string storageJson = JsonConvert.SerializeObject(existed);
                CommonHelper.WriteUserAppData(toastKey, storageJson);
                string ret = string.Empty;
                // When the stored toast has no buttons, ret stays an empty string and no click
                // tracking is posted.
                if(existed?.ToastInfo?.content?.buttons?.Count > 0)
                {
                    // Collapsing "/?" to "?" lets an action stored as "path?x" match an activation
                    // of "path/?x". Both the original and the collapsed string are checked.
                    string callback = callbackinfo.Replace("/?", "?");
                    ButtonsItem btnItem = null;
                    foreach (var item in existed.ToastInfo.content.buttons)
                    {
                        if (!string.IsNullOrEmpty(item.action))
                        {
                            // For each button the plain action is tested before the combined one,
                            // and the first button that matches wins.
                            if (callback.Contains(item.action.ToLower()) || callbackinfo.Contains(item.action.ToLower()))
                            {
                                btnItem =item;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(item.actionCombination))
                        {
                            if (callback.Contains(item.actionCombination.ToLower()) || callbackinfo.Contains(item.actionCombination.ToLower()))
                            {
                                btnItem = item;
                                break;
                            }
                        }
                    }
                    // When no button matched, data is null.
                    BuryInfo buryInfo = new BuryInfo(true)
                    {
                        eventName = "pc_toast_click",
                        moduleName = "弹窗点击",
                        type = "page",
                        resourceId = existed?.ToastInfo?.content?.activityCode,
                        from = "baiying_ai",
                        data = btnItem?.text
                    };
                    // Not awaited, so the response is serialized and returned without waiting for
                    // the post.
                    buryInfo.BuryPost();

                    ret = JsonConvert.SerializeObject(buryInfo);
                }


                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = ret,
                    Type = ResponseType.Sync
                };
            }catch (Exception ex)
            {
                Logger.Error("");
                // The exception text goes back in Payload with ErrorCode 1.
                return new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = "",
                    Payload = ex.ToString(),
                    Type = ResponseType.Sync
                };
            }
        }
    }
}
