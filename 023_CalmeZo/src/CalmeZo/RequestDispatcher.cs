/*
 * Receives requests named by a contract and a command, looks the pair up in a two-level handler
 * map, and returns each handler's Response with an error code, description and JSON payload. The
 * handlers read and write a DWORD registry switch that turns the feature on or off, query issue
 * and policy repositories, show notification windows that block until closed, and forward data to
 * another addin over an RpcClient. Driver-missing and yellow-mark issues are not shown directly:
 * they go into a queue keyed by NotificationId under QueueLock. ProcessNextDriverUpdateIssue then
 * shows them one at a time while it holds a global named mutex, and calls itself again after each
 * one until no issue with Status 0 is left. All state is static and shared by every caller, so the
 * queue and the mutex field each have their own lock.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.ContractHandlers;
using VelleDex.Database;
using VelleDex.Utility;
using AudioDeviceChangeWindow;
using MachineFixNotificationWindow;
using CalmeZo.Utility;
using CalmeZo.SystemUpdate;
using CalmeZo.ContractHandlers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel;
using System.Diagnostics.CodeAnalysis;
using Evritra.VantageService.Utilities.Addin;
using Microsoft.Win32;

namespace CalmeZo
{
    [ExcludeFromCodeCoverage]
    public static class RequestDispatcher
    {
        /// <summary>
        /// Keyed by NotificationId, so a second notification with the same id replaces the entry
        /// rather than adding one. An item leaves the queue when a later update has Status &gt;= 2,
        /// when enrichment fails, or when the whole queue is cleared.
        /// </summary>
        private static readonly Dictionary<string, IssueNotification> DriverUpdateIssueQueue = new Dictionary<string, IssueNotification>();
        /// <summary>
        /// Guards every read and write of DriverUpdateIssueQueue. It is held only for short
        /// dictionary work and never while a window is open or an RPC call runs.
        /// </summary>
        private static readonly object QueueLock = new object();
        /// <summary>
        /// The "Global\\" prefix puts the named mutex in the machine-wide kernel namespace, so
        /// processes in other sessions see the same object.
        /// </summary>
        private const string DriverUpdatePopupMutexName = "Global\\MachineFixDriverUpdateInstance";
        /// <summary>
        /// Guards only the DriverUpdatePopupMutex field. The shown code never holds it together
        /// with QueueLock, so the two locks cannot deadlock against each other.
        /// </summary>
        private static readonly object DriverUpdatePopupMutexLock = new object();
        /// <summary>
        /// Non-null only while this process holds the handle it created itself. The mutex is never
        /// waited on or acquired; the existence of the named object is the signal that a driver
        /// update popup is open somewhere.
        /// </summary>
        private static Mutex DriverUpdatePopupMutex;
        /// <summary>
        /// Every handler takes the raw JSON payload string. No handler in this class calls
        /// progressCallback.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
        /// <summary>
        /// A collection initializer throws on duplicate keys, so two commands that resolved to the
        /// same constant would make the type fail to initialize. Only one contract is registered,
        /// and HandleRequest rejects any other contract with 404.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    UserContractConstants.Get.ContractName, new Dictionary<string,CommandHandler>
                    {
                        {UserContractConstants.Get.CommandNameGetCapability,            HandleGetCapability},
                        {UserContractConstants.Get.CommandNameIssueNotification,       HandleIssueNotification},
                        {UserContractConstants.Get.CommandNameGetHistoryIssues, HandleGetHistoryIssues},
                        {UserContractConstants.Get.CommandNameSetMachineFixFeature, HandleSetMFFeature},
                        {UserContractConstants.Get.CommandNameGetMachineFixFeature, HandleGetMFFeature},
                        {UserContractConstants.Get.CommandNameSetAppNoticePolicy, HandleSetAppNoticePolicy},
                        {UserContractConstants.Get.CommandNameGetAppNoticePolicy, HandleGetAppNoticePolicy},
                        {UserContractConstants.Get.CommandNameGetRepairAverageTime, HandleGetRepairAverageTime}
                    }
                }
            };

        /// <summary>
        /// Ignores the payload and always returns ErrorCode 0. When the feature is unsupported,
        /// Status is 0 and SupportedFeatures is left unset; otherwise Status is 1 and the list
        /// holds three fixed names.
        /// </summary>
        private static Response HandleGetCapability(string payload, Action<Response> progressCallback)
        {
            MFCapabilities capability = new MFCapabilities();
            var response = new Response();

            capability.Status = 0;
            if (!CapabilityHelper.IsSupportMachineFix())
            {
                LogUtil.Logger.Info($"Not support Machine Fix Feature");
                capability.Status = 0;
            }
            else
            {
                LogUtil.Logger.Info($"Support Machine Fix Feature");
                capability.Status = 1;
                capability.SupportedFeatures = new List<string>();
                capability.SupportedFeatures.Add("Camera");
                capability.SupportedFeatures.Add("Audio");
                capability.SupportedFeatures.Add("Touchpad");
            }

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = capability.ToJson();
            return response;
        }

        private static Response HandleSetMFFeature(string payload, Action<Response> progressCallback)
        {
            var response = new Response();
            // Set up front so that the success path at the end also carries the final-payload
            // type, not only the early error returns.
            response.Type = ResponseType.KOfflineFinalPayload;

            // An unsupported machine gets ErrorCode 0, not an error, and nothing is written to the
            // registry.
            if (!CapabilityHelper.IsSupportMachineFix())
            {
                LogUtil.Logger.Info($"Not support Machine Fix Feature");
                return new Response { ErrorCode = 0, ErrorDesc = "Not support Machine Fix Feature", Type = ResponseType.KOfflineFinalPayload };
            }
            var body = new FeatureSetInfo();

            try
            {
                LogUtil.Logger.Info("HandleSetMFFeature: " + payload);
                // A payload of the JSON literal null deserializes to null without throwing, which
                // is why the null check below is needed.
                body = JsonConvert.DeserializeObject<FeatureSetInfo>(payload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error deserializing HandleSetMFFeature: {ex.Message}");
                return new Response { ErrorCode = 400, ErrorDesc = $"Invalid HandleSetMFFeature format: {ex.Message}", Type = ResponseType.KOfflineFinalPayload };
            }
            if (body == null)
            {
                LogUtil.Logger.Error("HandleSetMFFeature is null after deserialization.");
                return new Response { ErrorCode = 400, ErrorDesc = "Invalid HandleSetMFFeature format: Deserialized object is null", Type = ResponseType.KOfflineFinalPayload };
            }

            /// save registry for user switch.
            if(body.Enable == 1)
            {
                // Registry.SetValue with a full key path creates the key if it is missing.
                Microsoft.Win32.Registry.SetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, (int)1, RegistryValueKind.DWord);
            }
            else
            {
                Microsoft.Win32.Registry.SetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, (int)0, RegistryValueKind.DWord);
            }

            // Fire-and-forget: the response is returned without waiting for the other addin, and
            // an RPC failure only reaches the log.
            Task.Run(() =>
            {
                try
                {
                    // Forwards the original payload string rather than the re-serialized body, so
                    // fields that FeatureSetInfo does not map still reach the other addin.
                    var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    // Get MF Capability
                    Request req = new Request
                    {
                        Contract = ContractConstants.Get.ContractName,
                        Command = ContractConstants.Get.CommandNameFeatureSet,
                        Payload = payload,
                    };
                    string responseString = rpcClient.MakeRequest(req.ToJson());
                    var res = Response.FromJson(responseString);
                    LogUtil.Logger.Info($"Operate System addin result: {res.ErrorCode}");
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Error($"InnerException when send to System addin: {exception.Message}");
                }
            });

            // Due to message center flag is only updated when we call IssueNotification
            // We need to update the flag when we set or unset the Machine Fix feature
            ToastHelper.SetMessageCenterNotificationFlag();

            // fetch the registry for verifying the result.
			int Status = 0;
			try
			{
				// GetValue returns the default 0 when the value is absent but returns null when
				// the key itself is absent. The unboxing cast then throws, the catch logs it, and
				// Status stays 0, so the response reports the feature as disabled and the cleanup
				// below runs.
				Status = (int)Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0);
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error($"Get the current setting from registry failed: {ex.Message}");
			}
            LogUtil.Logger.Info($"Machine Fix Feature is set to {(Status == 1 ? "Enabled" : "Disabled")} in registry.");
            // The response echoes what the registry holds now, not the value that was requested.
            body.Enable = Status;
            if (body.Enable == 0)
            {
                // Runs in the background, so the caller gets its response before the window is
                // hidden or the queue is cleared.
                Task.Run(() =>
                {
                    LogUtil.Logger.Info($"Machine Fix Feature is disabled, hiding notification window and clearing all issues.");
                    try
                    {
                        WindowAPI.HideWindowAndClearIssues();
                    }
                    catch (Exception exception)
                    {
                        LogUtil.Logger.Error($"Error hiding window and clearing issues: {exception.Message}");
                    }

                    // Driver update queue items are ignored, so clear the queue and all items in it.
                    lock (QueueLock)
                    {
                        // Items with Status 0 that are still queued would otherwise be shown
                        // later. ProcessNextDriverUpdateIssue also checks the switch again before
                        // it opens a window.
                        DriverUpdateIssueQueue.Clear();
                        LogUtil.Logger.Info($"Set status to 1 for {DriverUpdateIssueQueue.Count} items in DriverUpdateIssueQueue.");
                    }
                });
            }

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = body.ToJson();
            return response;
        }

        /// <summary>
        /// Unlike the setter, this does not check machine support. "as int?" gives null for a
        /// missing key, a missing value or a non-DWORD value, and ?? turns that into 0. For
        /// example, a value stored as the string "1" reads as 0.
        /// </summary>
        private static Response HandleGetMFFeature(string payload, Action<Response> progressCallback)
        {
            FeatureSetInfo body = new FeatureSetInfo();
            var response = new Response();
            int Status = (Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0) as int?) ?? 0;
            
            LogUtil.Logger.Info($"Machine Fix Feature is set to {(Status == 1 ? "Enabled" : "Disabled")} in registry.");
            body.Enable = Status;

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = body.ToJson();
            return response;
        }

        /// <summary>
        /// Each invalid item is skipped on its own and the rest are still applied, so the response
        /// says "Succeed" even if some or all items were dropped. Category and Name are compared
        /// only with string.Empty, so a null Category or Name is not filtered here. NotifyLevel
        /// must be 0 or 1; an item with level 2 is skipped.
        /// </summary>
        private static Response HandleSetAppNoticePolicy(string payload, Action<Response> progressCallback)
        {
            var response = new Response();
            response.Type = ResponseType.KOfflineFinalPayload;
            List<NoticePolicy> noticePolicies;
            try
            {
                LogUtil.Logger.Info("Handling issue HandleSetAppNoticePolicy: " + payload);
                noticePolicies = JsonConvert.DeserializeObject<List<NoticePolicy>>(payload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error deserializing HandleSetAppNoticePolicy: {ex.Message}");
                return new Response { ErrorCode = 400, ErrorDesc = $"Invalid HandleSetAppNoticePolicy format: {ex.Message}", Type = ResponseType.KOfflineFinalPayload };
            }
            if (noticePolicies == null)
            {
                LogUtil.Logger.Error("GetIssueDBRequest is null after deserialization.");
                return new Response { ErrorCode = 400, ErrorDesc = "Invalid GetHistory format: Deserialized object is null", Type = ResponseType.KOfflineFinalPayload };
            }

            var noticePolicyRepository = NoticePolicyRepository.GetInstance();
            foreach (var item in noticePolicies)
            {
                if (item.Category == string.Empty || item.Name == string.Empty || item.NotifyLevel < 0 || item.NotifyLevel > 1)
                {
                    LogUtil.Logger.Error($"The item is empty: {item}");
                    continue;
                }
                // Items are written one at a time in list order. The repository decides what
                // happens to a policy that is already stored.
                noticePolicyRepository.Update(item);
            }

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            return response;
        }

        private static Response HandleGetAppNoticePolicy(string payload, Action<Response> progressCallback)
        {
            var response = new Response();
            response.Type = ResponseType.KOfflineFinalPayload;
            // The payload is ignored; every stored policy is returned as a JSON array.
            var noticePolicyRepository = NoticePolicyRepository.GetInstance();
            var noticePolicies = noticePolicyRepository.GetAll();
            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = noticePolicies.ToJson();
            return response;
        }

        /// <summary>
        /// Returns issues created within the last duration_days days. No-show issues, unknown issue
        /// types and driver issues without a final status are dropped. Each kept issue is sent back
        /// with Status replaced by a navigation rule.
        /// </summary>
        private static Response HandleGetHistoryIssues(string payload, Action<Response> progressCallback = null)
        {
            var response = new Response();
            response.Type = ResponseType.KOfflineFinalPayload;
            GetIssueDBRequest getIssueDBRequest;
            try
            {
                LogUtil.Logger.Info("Handling issue GetHistory: " + payload);
                getIssueDBRequest = JsonConvert.DeserializeObject<GetIssueDBRequest>(payload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error deserializing GetHistory: {ex.Message}");
                return new Response { ErrorCode = 400, ErrorDesc = $"Invalid GetHistory format: {ex.Message}", Type = ResponseType.KOfflineFinalPayload };
            }
            if (getIssueDBRequest == null)
            {
                LogUtil.Logger.Error("GetIssueDBRequest is null after deserialization.");
                return new Response { ErrorCode = 400, ErrorDesc = "Invalid GetHistory format: Deserialized object is null", Type = ResponseType.KOfflineFinalPayload };
            }

            DateTime currentTime = DateTime.Now;
            // Zero or negative values fall back to 7. For example, duration_days 0 becomes the
            // range from now minus 7 days to now.
            if (getIssueDBRequest.duration_days <= 0)
            {
                getIssueDBRequest.duration_days = 7;//Compat with old code, the default value is 7. duration_days
            }
            // The window is built from local DateTime.Now, so it lines up with stored times only
            // if the repository also stores local times.
            DateTime startTime = currentTime.AddDays(-getIssueDBRequest.duration_days);

            var issuesInRange = IssueRepository.GetInstance().GetIssuesByDateRange(startTime, currentTime);
            var issueInformationLites = new List<IssueInformationLite>();
            foreach (var issueInformation in issuesInRange)
            {
                if (IssueConstants.IsNoShowingIssue(issueInformation.IssueId))
                {
                    LogUtil.Logger.Info("Issue " + issueInformation.IssueId + " is not showing in the UI, skip it.");
                    continue;
                }

                // driver update issues are only shown once they reached a final status
                var isDriverMissingIssue = IssueConstants.DriverMissingIssueIds.Contains(issueInformation.IssueId);
                var isDriverYellowMarkIssue = IssueConstants.DriverYellowMarkIssueIds.Contains(issueInformation.IssueId);
                if (isDriverMissingIssue || isDriverYellowMarkIssue)
                {
                    LogUtil.Logger.Info($"Issue {issueInformation.IssueId} is in the DeviceIssueIds, check the status.{issueInformation.Status}");
                    // Only statuses 3, 4 and 5 are treated as final here. A driver issue with
                    // Status 0 or 2 stays hidden until a later update moves it into that set.
                    if (issueInformation.Status != 4 &&
                        issueInformation.Status != 5 &&
                        issueInformation.Status != 3)
                    {
                        LogUtil.Logger.Info($"Issue {issueInformation.IssueId} is in the DeviceIssueIds, but the status is {issueInformation.Status}, skip it.");
                        continue;
                    }
                }
                string issueType = String.Empty;
                string deviceType = issueInformation.DeviceType;

                // GetIssueType both tests whether the id is known and supplies the type name; an
                // unknown id is dropped from the list.
                if (!IssueConstants.GetIssueType(issueInformation.IssueId, out issueType))
                {
                    LogUtil.Logger.Info("Issue " + issueInformation.IssueId + " is not in the issue list, skip it.");
                    continue;
                }

                // The navigation rule is 0 by default, 1 when Status is 4, and 2 when UserChoice
                // is "User-dependent". The second check runs last, so an issue with Status 4 and a
                // user-dependent choice gets 2.
                int navigationRule = 0;
                if (issueInformation.Status == 4)
                {
                    navigationRule = 1; 
                }
                if (issueInformation.UserChoice == "User-dependent")
                {
                    navigationRule = 2; 
                }

                // Status in the result holds the navigation rule, not the stored issue status.
                IssueInformationLite issueInformationLite = new IssueInformationLite()
                {
                    IssueId = issueInformation.IssueId,
                    DeviceType = issueInformation.DeviceType,
                    IssueType = issueType,
                    CreatedTime = issueInformation.CreatedTime,
                    Status = navigationRule
                };

                issueInformationLites.Add(issueInformationLite);
            }

            LogUtil.Logger.Info($"Retrieved {issueInformationLites.Count} issues from database between {startTime} and {currentTime}.");

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = issueInformationLites.ToJson();
            return response;
        }


        /// <summary>
        /// First checks that issueId belongs to one of seven ID lists; an unknown id returns false
        /// before the payload is read. For four specific ids, IssueData must also parse and name a
        /// non-blank AppName. A known id with an empty payload, or any other known id, returns
        /// true. Any parse exception returns false.
        /// </summary>
        private static bool CheckIssueIdValid(string issueId, string payload)
        {
            bool ret = false;
            // The lists are searched one after another, and ret skips the remaining loops once a
            // match is found. The order of the lists does not change the result.
            foreach (var p in IssueConstants.AudioIssueIds)
            {
                if (issueId == p)
                {
                    ret = true;
                    break;
                }
            }

            if (!ret)
            {
                foreach (var p in IssueConstants.CameraIssueIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            if (!ret)
            {
                foreach (var p in IssueConstants.DriverDisableIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }


            if (!ret)
            {
                foreach (var p in IssueConstants.DriverMissingIssueIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            if (!ret)
            {
                foreach (var p in IssueConstants.DriverYellowMarkIssueIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            if (!ret)
            {
                foreach (var p in IssueConstants.SystemIssueIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }


            if (!ret)
            {
                foreach (var p in IssueConstants.TouchpadIssueIds)
                {
                    if (issueId == p)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            if (!ret)
            {
                return false;
            }

            try
            {
                // An empty payload cannot be checked further, so membership in the ID lists alone
                // decides the result.
                if (string.IsNullOrEmpty(payload))
                {
                    return ret;
                }

                // get the struct using payload
                var issueNotification = JsonConvert.DeserializeObject<IssueNotification>(payload);
                // A payload of the JSON literal null rejects the issue.
                if (issueNotification == null)
                {
                    return false;
                }

                // check if the issueId is Audio_Using_VirtualDevice.
                if (issueId == IssueConstants.Audio_Using_VirtualDevice)
                {
                    if (string.IsNullOrEmpty(issueNotification.IssueData))
                    {
                        return false;
                    }
                    var audioIssueInfo = JsonConvert.DeserializeObject<AudioIssueInfo>(issueNotification.IssueData);
                    if (audioIssueInfo?.processInfo == null)
                    {
                        return false;
                    }

                    return !string.IsNullOrWhiteSpace((audioIssueInfo.processInfo.AppName));
                }
                else if (issueId == IssueConstants.Camera_Device_Occupied)
                {
                    if (string.IsNullOrEmpty(issueNotification.IssueData))
                    {
                        return false;
                    }
                    // Same double parse as the audio case, but the nested data is a
                    // CameraOccpiedInformation.
                    var cameraOccpiedInformation = JsonConvert.DeserializeObject<CameraOccpiedInformation>(issueNotification.IssueData);
                    if (cameraOccpiedInformation?.processInfo == null)
                    {
                        return false;
                    }

                    return !string.IsNullOrWhiteSpace((cameraOccpiedInformation.processInfo.AppName));
                }
                else if (issueId == IssueConstants.Audio_Privacy_Disable || issueId == IssueConstants.Camera_Privacy_Disable)
                {
                    if (string.IsNullOrEmpty(issueNotification.IssueData))
                    {
                        return false;
                    }
                    // For the privacy ids, IssueData is a bare ProcessInfo rather than a wrapper
                    // with a processInfo field.
                    var processInfo = JsonConvert.DeserializeObject<ProcessInfo>(issueNotification.IssueData);

                    return !string.IsNullOrWhiteSpace(processInfo?.AppName);
                }

            }
            catch (Exception ex)
            {
                // Malformed outer JSON or malformed IssueData lands here, and the caller then
                // ignores the notification.
                LogUtil.Logger.Error($"Payload validation failed for issue '{issueId}': {ex.Message}");
                return false;
            }

            // Reached by known ids that have no extra payload rule.
            return true;
        }

        /// <summary>
        /// Gets the next issue in the driver update queue that is in the initial state.
        /// </summary>
        /// <returns>The next pending issue, or null when no issue is pending.</returns>
        private static IssueNotification GetNextDriverUpdateIssue(string skipNotificationId = null)
        {
            // Items with Status 3, which are marked while their window is open, are not picked
            // again. They stay in the queue until an update with Status >= 2 removes them. Every
            // caller in this class leaves skipNotificationId null. Which pending item counts as
            // "first" follows the dictionary's enumeration order, and that order is not
            // documented.
            lock (QueueLock)
            {
                return DriverUpdateIssueQueue.Values.FirstOrDefault(issue =>
                    issue != null &&
                    issue.Status == 0 &&
                    !string.Equals(issue.NotificationId, skipNotificationId, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Checks whether another process currently owns the driver update popup mutex.
        /// </summary>
        /// <returns>True if the mutex exists; otherwise false.</returns>
        private static bool DriverUpdatePopupMutexExists()
        {
            try
            {
                // OpenExisting succeeds whether this process or another one created the mutex. The
                // handle is disposed at once because only existence is tested. A true result
                // therefore still needs IsDriverUpdatePopupMutexOwnedByCurrentProcess to tell the
                // two cases apart.
                using (Mutex.OpenExisting(DriverUpdatePopupMutexName))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an access error, is treated as "no popup open".
                LogUtil.Logger.Error($"Error checking driver update popup mutex: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks whether the current process owns the driver update popup mutex.
        /// </summary>
        /// <returns>True if the current process owns the mutex; otherwise false.</returns>
        private static bool IsDriverUpdatePopupMutexOwnedByCurrentProcess()
        {
            lock (DriverUpdatePopupMutexLock)
            {
                // "Owned" here means this process holds the handle it created. It is not Win32
                // mutex ownership, since the mutex is never acquired.
                return DriverUpdatePopupMutex != null;
            }
        }

        /// <summary>
        /// Creates the global mutex used to prevent another driver update popup from opening.
        /// </summary>
        /// <returns>True if this call created the mutex; otherwise false.</returns>
        private static bool TryCreateDriverUpdatePopupMutex()
        {
            lock (DriverUpdatePopupMutexLock)
            {
                // A second thread in this process that arrives while a round is running gets
                // false, so two popups cannot start in parallel from one process.
                if (DriverUpdatePopupMutex != null)
                {
                    return false;
                }

                try
                {
                    // Created with initiallyOwned false. createdNewMutex is false when the named
                    // object already exists anywhere, and the OS lets only one creator see true.
                    // When it is false, the extra handle is disposed so this process does not keep
                    // another process's mutex alive.
                    var mutex = new Mutex(false, DriverUpdatePopupMutexName, out var createdNewMutex);
                    if (!createdNewMutex)
                    {
                        mutex.Dispose();
                        return false;
                    }

                    DriverUpdatePopupMutex = mutex;
                    LogUtil.Logger.Info($"Created driver update popup mutex: {DriverUpdatePopupMutexName}");
                    return true;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Failed to create driver update popup mutex: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Closes the global driver update popup mutex owned by the current process.
        /// </summary>
        private static void CloseDriverUpdatePopupMutex()
        {
            lock (DriverUpdatePopupMutexLock)
            {
                if (DriverUpdatePopupMutex == null)
                {
                    return;
                }

                try
                {
                    DriverUpdatePopupMutex.Dispose();
                    LogUtil.Logger.Info($"Closed driver update popup mutex: {DriverUpdatePopupMutexName}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Failed to close driver update popup mutex: {ex.Message}");
                }
                finally
                {
                    // Cleared even if Dispose throws, so a later TryCreateDriverUpdatePopupMutex
                    // can try again. Once the last handle is closed, the named object disappears
                    // and DriverUpdatePopupMutexExists returns false.
                    DriverUpdatePopupMutex = null;
                }
            }
        }

        /// <summary>
        /// Sends the driver update fix result from UserAddin to SystemAddin.
        /// </summary>
        /// <param name="issue">Detected driver update issue loaded from the UserAddin queue.</param>
        /// <param name="result">Fix result code.</param>
        /// <param name="errorMessage">Diagnostic message only.</param>
        private static void SendFixResultToSystemAddin(IssueNotification issue, int result, string errorMessage = "")
        {
            if (issue == null || string.IsNullOrWhiteSpace(issue.NotificationId))
            {
                LogUtil.Logger.Info("Skip sending fix result to SystemAddin: issue or NotificationId is empty.");
                return;
            }

            try
            {
                var fixResult = new FixResult
                {
                    NotificationId = issue.NotificationId,
                    IssueId = issue.IssueId,
                    Result = result,
                    ErrorMessage = errorMessage ?? string.Empty
                };

                // Uses the same RpcClient target as HandleSetMFFeature and builds a new client for
                // each call.
                var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var req = new Request
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameUpdateIssueFixResult,
                    Payload = fixResult.ToJson(),
                };

                string responseString = rpcClient.MakeRequest(req.ToJson());
                var response = Response.FromJson(responseString);
                // response?. keeps the log line from throwing when FromJson yields null.
                LogUtil.Logger.Info($"SendFixResultToSystemAddin: NotificationId={issue.NotificationId}, Result={result}, ResponseErrorCode={response?.ErrorCode}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SendFixResultToSystemAddin failed: NotificationId={issue.NotificationId}, Result={result}, Error={ex.Message}");
            }
        }

        /// <summary>
        /// Processes next driver update issue from queue.
        /// Checks if there is a popup window already showing driver update, if not, show the next driver update issue.
        /// </summary>
        /// <param name="skipNotificationId">Optional issue notification id to skip for this round.</param>
        private static void ProcessNextDriverUpdateIssue(string skipNotificationId = null)
        {
            try
            {
                var nextIssue = GetNextDriverUpdateIssue(skipNotificationId);

                if (nextIssue == null)
                {
                    LogUtil.Logger.Info("Driver update queue has no pending detected issues to process.");
                    return;
                }

                LogUtil.Logger.Info($"Processing next driver update issue from queue: NotificationId={nextIssue.NotificationId}, IssueId={nextIssue.IssueId}");

                if (DriverUpdatePopupMutexExists())
                {
                    // A round in this process already holds the mutex. After its window closes,
                    // that round calls itself again and picks up this item.
                    if (IsDriverUpdatePopupMutexOwnedByCurrentProcess())
                    {
                        LogUtil.Logger.Info($"Driver update popup mutex is owned by current process, return without processing NotificationId={nextIssue.NotificationId}.");
                        return;
                    }

                    LogUtil.Logger.Info($"Driver update popup mutex is owned by another process, return without processing NotificationId={nextIssue.NotificationId}.");

                    // Another process is showing a driver update popup, so every queued item is
                    // dropped, including any with Status 3.
                    lock (QueueLock)
                    {
                        DriverUpdateIssueQueue.Clear();
                        LogUtil.Logger.Info("Cleared all items in driver update issue queue due to existing popup mutex from another process.");
                    }
                    return;
                }

                // The UserAddin process owns the visible popup, so the UserAddin-side mutex is the process guard.
                if (!TryCreateDriverUpdatePopupMutex())
                {
                    LogUtil.Logger.Info($"Driver update popup mutex could not be created, return without processing NotificationId={nextIssue.NotificationId}.");
                    if (IsDriverUpdatePopupMutexOwnedByCurrentProcess())
                    {
                        return;
                    }

                    lock (QueueLock)
                    {
                        DriverUpdateIssueQueue.Clear();
                        LogUtil.Logger.Info("Cleared all items in driver update issue queue due to existing popup mutex.");
                    }
                    return;
                }

                bool shouldProcessNextIssue = false;
                try
                {
                    // The package payload only contains the issue reference.
                    // Enrich it with the current available-update list right before waking WPF.
                    var nextIssuePayload = nextIssue.ToJson();
                    if (SystemUpdateApi.TryEnrichDriverUpdateIssue(nextIssuePayload, out var enrichedIssuePayload))
                    {
                        LogUtil.Logger.Info($"Processing next issue: enriched payload with available updates.");

                        // The switch is read again right before showing, so disabling the feature
                        // after an issue was queued still prevents the popup. If the value is
                        // absent, the cast throws; the finally still closes the mutex and the
                        // outer catch logs the error. When the switch reads 0, the item stays
                        // queued with Status 0 and no further round is started.
                        if ((int)Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0) == 1)
                        {
                            // Mark the queue item as processing before waking WPF.
                            lock (QueueLock)
                            {
                                // The item may have been removed between the pick and this point,
                                // by a status update or a clear. In that case the status is not
                                // changed, but the window is still shown.
                                if (DriverUpdateIssueQueue.ContainsKey(nextIssue.NotificationId))
                                {
                                    nextIssue.Status = 3;
                                    DriverUpdateIssueQueue[nextIssue.NotificationId] = nextIssue;
                                }
                            }
                            SendFixResultToSystemAddin(nextIssue, 2);
                            // Blocks until the window finishes. The mutex stays open the whole
                            // time, and that is what keeps other rounds, here and in other
                            // processes, from opening a second popup.
                            WindowAPI.NotificationIssueAndWait(enrichedIssuePayload);
                            shouldProcessNextIssue = true;
                        }
                        else
                        {
                            LogUtil.Logger.Info("Machine Fix Feature is disabled, skipping notification window display.");
                        }
                    }
                    else
                    {
                        // If enrichment failed, drop this item and let the next issue continue.
                        LogUtil.Logger.Error($"Failed to enrich next driver update issue: NotificationId={nextIssue.NotificationId}");
                        lock (QueueLock)
                        {
                            // Removing the item keeps the next round from picking the same item
                            // again and failing forever.
                            DriverUpdateIssueQueue.Remove(nextIssue.NotificationId);
                        }
                        shouldProcessNextIssue = true;
                    }
                }
                finally
                {
                    // The mutex is released even when enrichment, the RPC call or the window
                    // throws.
                    CloseDriverUpdatePopupMutex();
                }

                // Process the next issue after the mutex is closed, avoiding recursive mutex checks.
                if (shouldProcessNextIssue)
                {
                    ProcessNextDriverUpdateIssue();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error processing next driver update issue: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns an empty success right away when the feature switch reads 0. Three audio ids
        /// open the audio device window on a dedicated STA thread. Driver-missing and yellow-mark
        /// ids go through the queue. Other valid ids open the notification window directly. Unknown
        /// or invalid ids are silently ignored, and the response still reports success. Exceptions
        /// become a response whose ErrorCode is the exception's HResult.
        /// </summary>
        private static Response HandleIssueNotification(string payload, Action<Response> progressCallback= null)
        {
            Response response = new Response();
            response.Type = ResponseType.KOfflineFinalPayload;

            try
            {
                // Driver Update Issue Handling
                // Add Driver Update to Queue and set status to initial
                // Check if there is a popup window already showing driver update, if not, show the next driver update issue
                // otherwise, return the response directly
                var machineFixEnable = (int)Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0);
                // When the value is absent, the unboxing cast above throws, and the outer catch
                // turns that into an error response.
                if (machineFixEnable == 0)
                {
                    LogUtil.Logger.Info($"Machine Fix Feature is disabled, skip issue notification.");
                    return response;
                }

                LogUtil.Logger.Info("Handling issue fix notification: " + payload);
                try
                {
                    // A failed keep-alive request is only traced; the notification is still
                    // handled.
                    AddinEnvironment.RequestKeepAlive();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Trace($"HandleIssueNotification AddinEnvironment.RequestKeepAlive error{ex.Message}");
                }
                // A JSON null payload gives null, and the method then returns the default success
                // response without doing anything.
                IssueNotification issueNotification = JsonConvert.DeserializeObject<IssueNotification>(payload);

                if (issueNotification != null)
                {
                    // These issues are shown in AudioDeviceChangeWindow and counted to Audio category: Audio_Spk_Mic_Not_Same_Device, Audio_Not_Latest_Plugin_Device, Audio_Using_Internal_DEVICE
                    if (issueNotification.IssueId == IssueConstants.Audio_Spk_Mic_Not_Same_Device ||
                        issueNotification.IssueId == IssueConstants.Audio_Not_Latest_Plugin_Device ||
                        issueNotification.IssueId == IssueConstants.Audio_Using_Internal_DEVICE)
                    {
                        // Show AudioDeviceChangeWindow, run in a new thread and wait for its completion
                        var t = new Thread(() =>
                        {
                            WindowManager.Instance.ShowAudioDeviceChangedAndWait(payload);
                        });
                        // The window needs a single-threaded apartment thread. Join keeps this
                        // request waiting until the window is closed.
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        t.Join();
                    }
                    else if (CheckIssueIdValid(issueNotification.IssueId, payload))
                    {
                        var isDriverMissingIssue = IssueConstants.DriverMissingIssueIds.Contains(issueNotification.IssueId);
                        var isDriverYellowMarkIssue = IssueConstants.DriverYellowMarkIssueIds.Contains(issueNotification.IssueId);
                      

                        if (isDriverMissingIssue || isDriverYellowMarkIssue)
                        {
                            // Both mutex checks run before QueueLock is taken, so no mutex call
                            // happens under QueueLock. They are a snapshot and can be out of date
                            // by the time the queue is changed.
                            var hasOpenDriverUpdatePopupMutex = DriverUpdatePopupMutexExists();
                            var mutexOwnedByOtherProcess = hasOpenDriverUpdatePopupMutex && !IsDriverUpdatePopupMutexOwnedByCurrentProcess();
                            // Driver update issue - add to queue
                            lock (QueueLock)
                            {
                                if (DriverUpdateIssueQueue.ContainsKey(issueNotification.NotificationId))
                                {
                                    // Update existing queue item and trigger processing
                                    var existingIssue = DriverUpdateIssueQueue[issueNotification.NotificationId];
                                    // The queued object itself is updated, so a round that already
                                    // holds it sees the new status. For example, an update with
                                    // Status 1 stays in the queue but is no longer picked, because
                                    // only Status 0 items are.
                                    existingIssue.Status = issueNotification.Status; //Status=2 pop out as the OS felt issue is fixed
                                    LogUtil.Logger.Info($"Updated queue item: NotificationId={issueNotification.NotificationId}, Status={issueNotification.Status}");

                                    // An update with Status 2, 3, 4 or 5 removes the item and
                                    // starts a new round. If this process still has a window open,
                                    // that round finds its own mutex and returns at once.
                                    if (issueNotification.Status >= 2)
                                    {
                                        // Remove from queue if fixed/detected and check for more
                                        DriverUpdateIssueQueue.Remove(issueNotification.NotificationId);
                                        LogUtil.Logger.Info($"Issue fixed (Status={issueNotification.Status}), removed from queue: NotificationId={issueNotification.NotificationId}");
                                        // The task is started while QueueLock is held; the task
                                        // takes the same lock, so it waits until this block exits.
                                        Task.Run(() => ProcessNextDriverUpdateIssue());
                                    }
                                }
                                else if (issueNotification.Status == 0)
                                {
                                    if (mutexOwnedByOtherProcess)
                                    {
                                        LogUtil.Logger.Info($"Skip adding issue to queue because driver update popup mutex is owned by another process: NotificationId={issueNotification.NotificationId}, IssueId={issueNotification.IssueId}");
                                        return response;
                                    }

                                    // Process immediately if this is the only item to avoid delay
                                    var queueWasEmpty = DriverUpdateIssueQueue.Count == 0;
                                    DriverUpdateIssueQueue[issueNotification.NotificationId] = issueNotification;
                                    LogUtil.Logger.Info($"Added to driver update queue (Count={DriverUpdateIssueQueue.Count}): NotificationId={issueNotification.NotificationId}, IssueId={issueNotification.IssueId}");
                                    if (queueWasEmpty)
                                    {
                                        LogUtil.Logger.Info("Queue was empty, processing new issue immediately.");
                                        Task.Run(() => ProcessNextDriverUpdateIssue());
                                    }
                                    else
                                    {
                                        LogUtil.Logger.Info("Queue is not empty, try processing again on this new issue arrival.");
                                        Task.Run(() => ProcessNextDriverUpdateIssue());  //Sometimes mutex will lock after system restart, so QueueLock may not be removed, try to process again when new issue arrives.
                                      
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Non-driver issues are shown on this request's thread, which blocks
                            // until the window is done.
                            WindowAPI.NotificationIssueAndWait(payload);
                        }
                        
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error handling issue fix request: {ex.Message}");
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Type = ResponseType.KOfflineFinalPayload };
            }
        }

        /// <summary>
        /// Averages the repair minutes of Status 4 issues within the last duration_days days, where
        /// zero or negative duration_days falls back to 7. Each issue adds UpdatedTime minus
        /// FixStartTime. For example, 1.5, 2.0 and 2.5 minutes sum to 6.0, and 6.0 / 3 gives
        /// AverageTime 2.0 with Count 3.
        /// </summary>
        private static Response HandleGetRepairAverageTime(string payload, Action<Response> progressCallback = null)
        {
            var response = new Response();
            response.Type = ResponseType.KOfflineFinalPayload;
            GetIssueDBRequest getIssueDBRequest;
            try
            {
                LogUtil.Logger.Info("Handling issue HandleGetRepairAverageTime: " + payload);
                getIssueDBRequest = JsonConvert.DeserializeObject<GetIssueDBRequest>(payload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error deserializing HandleGetRepairAverageTime: {ex.Message}");
                return new Response { ErrorCode = 400, ErrorDesc = $"Invalid HandleGetRepairAverageTime format: {ex.Message}", Type = ResponseType.KOfflineFinalPayload };
            }
            if (getIssueDBRequest == null)
            {
                LogUtil.Logger.Error("GetIssueDBRequest is null after deserialization.");
                return new Response { ErrorCode = 400, ErrorDesc = "Invalid HandleGetRepairAverageTime format: Deserialized object is null", Type = ResponseType.KOfflineFinalPayload };
            }

            DateTime currentTime = DateTime.Now;
            if (getIssueDBRequest.duration_days <= 0)
            {
                getIssueDBRequest.duration_days = 7;//Compat with old code, the default value is 7. duration_days
            }
            DateTime startTime = currentTime.AddDays(-getIssueDBRequest.duration_days);

            var issuesInRange = IssueRepository.GetInstance().GetIssuesByDateRange(startTime, currentTime);
            double totalMinutes = 0.0;
            int count = 0;

            foreach (var issueInformation in issuesInRange)
            {
                if (issueInformation.Status == 4)
                {
                    count++;
                    // Repair duration in minutes
                    var timeSpan = issueInformation.UpdatedTime - issueInformation.FixStartTime;
                    totalMinutes += timeSpan.TotalMinutes;
                }
            }

            var avgTimeObj = new IssueFixAverageTime();
            if (count > 0)
            {
                double avgMinutes = Math.Round(totalMinutes / count, 2);
                // When at least one issue is counted, a result that rounds to 0 or below is
                // reported as 0.01, so only an empty set reports 0.0. For example, a single span
                // of 0.002 minutes rounds to 0.0 and is reported as 0.01.
                avgTimeObj.AverageTime = avgMinutes <= 0.0 ? 0.01 : avgMinutes;
                avgTimeObj.Count = count;
            }
            else
            {
                avgTimeObj.AverageTime = 0.0;
                avgTimeObj.Count = 0;
            }

            // This logs the number of issues in the date range, not the number of Status 4 issues
            // that were averaged.
            LogUtil.Logger.Info($"Retrieved {issuesInRange.Count} issues from database.");

            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = avgTimeObj.ToJson();
            return response;
        }




        /// <summary>
        /// Handlers run synchronously on the caller's thread, and some block until a window closes.
        /// An unknown contract or command gets ErrorCode 404. An exception from a handler, or a
        /// null Contract or Command hitting the dictionary lookup, is returned with its HResult as
        /// ErrorCode.
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback= null)
        {
            try
            {
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                return new Response() { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.KOfflineFinalPayload };
            }
            catch (Exception e)
            {
                return new Response() { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }
    }

}
