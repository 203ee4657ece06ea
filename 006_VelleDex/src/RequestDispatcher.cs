/*
 * Routes incoming contract requests to command handlers after checking who sent them and whether
 * the device supports machine fix. HandleRequest is the public entry point: it compares the
 * caller's executable path with one derived from the service's registry entry, checks
 * CapabilityHelper, then looks up the handler by contract and command in ContractHandlerMap. The
 * fix-request and fix-result handlers also read the enable flag from the registry, deserialize
 * their JSON payload and block on async calls into the fix manager or issue repository. Failures
 * are turned into a UNICAST Response with an error code rather than thrown.
 */
using VelleDex.Config;
using VelleDex.ContractHandlers;
using VelleDex.IssueManager;
using VelleDex.Database;
using VelleDex.Utility;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using VelleDex.DevFilter;
using CalmeZo.ContractHandlers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using WidgetShared.Utilities;

namespace VelleDex
{
    [ExcludeFromCodeCoverage]
    public static class RequestDispatcher
    {
        /// <summary>
        /// Signature shared by every handler in the map: raw JSON payload in, Response out; the
        /// progress callback is passed through but none of the shown handlers call it.
        /// </summary>
        public delegate Response CommandHandler(String payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Two-level lookup, first by contract name and then by command name, built once in the
        /// static initializer; a command is reachable from HandleRequest only if it has an entry
        /// here.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            { ContractConstants.Get.ContractName, new Dictionary<string, CommandHandler> {
                { ContractConstants.Get.CommandNameIssueFixRequest, HandleIssueFixRequest },
                { ContractConstants.Get.CommandNameUpdateIssueFixResult, HandleUpdateIssueFixResult },
                { ContractConstants.Get.CommandNameFeatureSet, HandleFeatureSet }
            } }
        };

        private static IssueFixManager _fixManager = IssueFixManager.GetInstance();
        /// <summary>
        /// Guards HandleFeatureSet so two feature-set requests cannot start and cancel detections
        /// at the same time.
        /// </summary>
        private static readonly object _featureSetLock = new object();

        /// <summary>
        /// Records the outcome the caller reports for a notification, but only when the registry
        /// enable flag is non-zero; a disabled feature still answers with ErrorCode 0 so callers do
        /// not see it as a failure.
        /// </summary>
        private static Response HandleUpdateIssueFixResult(String payload, Action<Response> progressCallback = null)
        {
            Response response = new Response { Type = ResponseType.UNICAST };
            int enableSetting = 0;
            try
            {
                string valueStr = RegController.GetRegValueInSys(UserContractConstants.Get.MFSettingRegKey, UserContractConstants.Get.MFEnableSettingName);
                // A missing value, a null string or text such as "yes" throws here; the catch
                // leaves enableSetting at 0, so any unreadable setting means disabled.
                enableSetting = int.Parse(valueStr);
            }
            catch
            {
                // skip error
                LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
            }
            if (enableSetting == 0)
            {
                LogUtil.Logger.Info("Machine Fix Feature is disabled, skip processing fix result.");
                return new Response { ErrorCode = 0, ErrorDesc = "Machine Fix Feature is disabled, skip processing fix result.", Type = ResponseType.UNICAST };
            }

            try
            {
                LogUtil.Logger.Info($"HandleUpdateIssueFixResult fix request: {payload}");

                FixResult fixResult;
                try
                {
                    // Malformed JSON is reported as 400 with the parser message; a payload that
                    // yields null is caught by the next check.
                    fixResult = Serialization<FixResult>.FromJson(payload);
                }
                catch (Exception deserEx)
                {
                    LogUtil.Logger.Error($"Error deserializing fix request: {deserEx.Message}");
                    return new Response { ErrorCode = 400, ErrorDesc = $"Invalid fix request format: {deserEx.Message}", Type = ResponseType.UNICAST };
                }

                if (fixResult == null)
                {
                    LogUtil.Logger.Error("Fix request deserialization returned null");
                    return new Response { ErrorCode = 400, ErrorDesc = "Invalid fix request format", Type = ResponseType.UNICAST };
                }


                // Result 1 becomes Fixed and 2 becomes Fixing; any other value, for example 0 or
                // 3, falls through and keeps FixFailed.
                IssueStatus status = IssueStatus.FixFailed;
                switch (fixResult.Result)
                {
                    case 1:
                        status = IssueStatus.Fixed;
                        break;
                    case 2:
                        status = IssueStatus.Fixing;
                        break;
                }
                Task<bool> updateTask = IssueRepository.GetInstance().UpdateIssueStatusAsync(fixResult.NotificationId,
                    status, null);
                // Blocks until the repository finishes; a fault surfaces as an exception caught
                // below, and the reply says Succeed whenever the task completes without throwing.
                updateTask.Wait();

                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                return response;               
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error handling issue fix request: {ex.Message}");
                // The exception's HResult becomes the error code, so here callers get an HRESULT
                // value rather than the 400-style codes used above.
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Type = ResponseType.UNICAST };
            }
        }

        /// <summary>
        /// Turns the feature on or off: it publishes the flag through VantageEventHelper, then
        /// either starts a manual scan or cancels all running detections. Unlike the other handlers
        /// it does not read the registry enable flag, so it runs while the feature is disabled.
        /// </summary>
        private static Response HandleFeatureSet(String payload, Action<Response> progressCallback = null)
        {
            lock (_featureSetLock)
            {
                Response response = new Response { Type = ResponseType.UNICAST };
                LogUtil.Logger.Info($"HandleFeatureSet fix request: {payload}");
                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";

                // Repeats the capability check HandleRequest makes before dispatching; an
                // unsupported device gets ErrorCode 0, not an error.
                if (!CapabilityHelper.IsSupportMachineFix())
                {
                    LogUtil.Logger.Info("Not support Machine Fix Feature");
                    return new Response { ErrorCode = 0, ErrorDesc = "Not support Machine Fix Feature", Type = ResponseType.UNICAST };
                }

                FeatureSetInfo featureSetInfo;
                try
                {
                    featureSetInfo = Serialization<FeatureSetInfo>.FromJson(payload);
                }
                catch (Exception deserEx)
                {
                    LogUtil.Logger.Error($"Error deserializing HandleFeatureSet request: {deserEx.Message}");
                    return new Response { ErrorCode = 400, ErrorDesc = $"Invalid HandleFeatureSet format: {deserEx.Message}", Type = ResponseType.UNICAST };
                }

                if (featureSetInfo == null)
                {
                    LogUtil.Logger.Error("Fix request deserialization returned null");
                    return new Response { ErrorCode = 400, ErrorDesc = "Invalid HandleFeatureSet format", Type = ResponseType.UNICAST };
                }
                // The raw Enable value is published before branching, so it is sent even for
                // values other than 0 and 1.
                VantageEventHelper.SetEvent(featureSetInfo.Enable);
                // Only exactly 1 starts a scan; 0, 2 or any other number cancels all detections.
                if (featureSetInfo.Enable == 1)
                {
                    // do manul scan task.
                    LogUtil.Logger.Info("Processing HandleFeatureSet for manul scan.");
                    IssueDetectManager.GetInstance().OnManulScanDetect();
                }
                else
                {
                    // cancel detect task.
                    LogUtil.Logger.Info("Processing HandleFeatureSet cancel all dectection.");
                    IssueDetectManager.GetInstance().CancelAllDetections();
                }

                return response;
            }
            
        }

        /// <summary>
        /// Runs a requested fix through the fix manager and returns its FixResponse as JSON in
        /// Payload; the enable check and deserialization sit inside the outer try, so anything
        /// unexpected there also becomes an HResult error response.
        /// </summary>
        private static Response HandleIssueFixRequest(String payload, Action<Response> progressCallback = null)
        {
            Response response = new Response { Type = ResponseType.UNICAST };

            try
            {
                LogUtil.Logger.Info($"Handling issue fix request: {payload}");

                // Check if Machine Fix feature is enabled before processing
                int enableSetting = 0;
                try
                {
                    string valueStr = RegController.GetRegValueInSys(UserContractConstants.Get.MFSettingRegKey, UserContractConstants.Get.MFEnableSettingName);
                    enableSetting = int.Parse(valueStr);
                }
                catch
                {
                    // skip error
                    LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                }
                if (enableSetting == 0)
                {
                    LogUtil.Logger.Info("Machine Fix Feature is disabled, skip processing fix result.");
                    return new Response { ErrorCode = 0, ErrorDesc = "Machine Fix Feature is disabled, skip processing fix result.", Type = ResponseType.UNICAST };
                }

                FixRequest fixRequest;
                try
                {
                    fixRequest = Serialization<FixRequest>.FromJson(payload);
                }
                catch (Exception deserEx)
                {
                    LogUtil.Logger.Error($"Error deserializing fix request: {deserEx.Message}");
                    return new Response { ErrorCode = 400, ErrorDesc = $"Invalid fix request format: {deserEx.Message}", Type = ResponseType.UNICAST };
                }

                if (fixRequest == null)
                {
                    LogUtil.Logger.Error("Fix request deserialization returned null");
                    return new Response { ErrorCode = 400, ErrorDesc = "Invalid fix request format", Type = ResponseType.UNICAST };
                }

                LogUtil.Logger.Info($"Processing fix request for issue: {fixRequest.IssueId}, user choice: {fixRequest.UserChoice}");

                Task<FixResponse> fixTask = _fixManager.FixIssueAsync(fixRequest);
                // Waiting and then reading Result blocks the calling thread; a faulted task throws
                // an AggregateException, whose message the catch below returns.
                fixTask.Wait();
                FixResponse fixResponse = fixTask.Result;


                // Of the three handlers, only this one fills Payload; the others return just a
                // code and description.
                response.Payload = fixResponse.ToJson();
                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error handling issue fix request: {ex.Message}");
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Type = ResponseType.UNICAST };
            }
        }

        /// <summary>
        /// Checks the caller, then device capability, then dispatches; each step can end the
        /// request early with its own code (500, 403, 0 or 404).
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
			try
			{
                LogUtil.Logger.Info("HandleRequest: Contract=" + req.Contract + ", Command=" + req.Command);

                // If no process with CallerPid is running, GetProcessById throws and the outer
                // catch returns its HResult; reading MainModule can also throw when the caller's
                // module cannot be read.
                Process callerProcess = Process.GetProcessById((int)req.CallerPid);
                LogUtil.Logger.Info("Caller process name: " + callerProcess.ProcessName + ", caller from " + callerProcess.MainModule.FileName);
                string actualPath = callerProcess.MainModule.FileName;

                // Stays empty when the service key or its ImagePath value is missing, which the
                // check below treats as unauthorized.
                string expectedPath = string.Empty;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CommonConfig.ServiceRegistryPath))
                    {
                        if (key != null)
                        {
                            object imagePathValue = key.GetValue("ImagePath");
                            if (imagePathValue != null)
                            {
                                // ImagePath may be stored in quotes, so they are trimmed before
                                // GetDirectoryName: a quoted C:\A B\svc.exe becomes C:\A
                                // B\svc.exe, its directory C:\A B is combined with
                                // CommonConfig.AllowedExeName, and that full path is the one
                                // accepted caller path.
                                string fullPath = imagePathValue.ToString().Trim('"');
                                string rootPath = Path.GetDirectoryName(fullPath);
                                expectedPath = Path.Combine(rootPath, CommonConfig.AllowedExeName);
                            }
                        }
                    }
                }
                catch (Exception regEx)
                {
                    LogUtil.Logger.Error($"Error accessing registry for addin path: {regEx.Message}");
                    return new Response { ErrorDesc = $"Error accessing registry for addin path: {regEx.Message}", ErrorCode = 500, Type = ResponseType.UNICAST };
                }
                // The comparison ignores case, so C:\A B\X.EXE matches C:\a b\x.exe; any other
                // path, or no expected path at all, yields 403.
                if (string.IsNullOrEmpty(expectedPath) || !string.Equals(actualPath, expectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    LogUtil.Logger.Warn($"Unauthorized caller: {callerProcess.ProcessName} at {actualPath}. Expected: {expectedPath}. Rejecting request.");
                    return new Response { ErrorDesc = $"Unauthorized caller: {callerProcess.ProcessName} at {actualPath}. Expected: {expectedPath}. Rejecting request.", ErrorCode = 403, Type = ResponseType.UNICAST };
                }

                // An unsupported device gets ErrorCode 0 and a description, not an error.
                if (!CapabilityHelper.IsSupportMachineFix())
                {
                    LogUtil.Logger.Info("Machine Fix is not supported on this device, skip HandleFeatureSet processing.");
                    return new Response { ErrorDesc = "Machine Fix is not supported on this device, skip HandleFeatureSet processing", ErrorCode = 0, Type = ResponseType.UNICAST };
                }

                // An unknown contract or command gives 404; a null Contract or Command makes
                // ContainsKey throw and ends in the outer catch.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
				{
				    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
				}
				else
				{
					return new Response { ErrorDesc = $"{req.Contract}-{req.Command} is not supported", ErrorCode = 404, Type = ResponseType.UNICAST };
				}
			}
			catch (Exception e)
			{
                LogUtil.Logger.Error($"Error in HandleRequest: {e.Message}");
				return new Response { ErrorCode = e.HResult, ErrorDesc = e.Message, Type = ResponseType.UNICAST };
			}
        }

    }
}
