/*
 * Queries a system-update service over RPC for driver packages that match given hardware IDs, and
 * uses the answer to rewrite driver issue notifications. GetAvailableUpdates wraps a request in a
 * contract/command envelope, sends it and unwraps the typed payload. HasValidUpdates and
 * GetPackageInfo filter that response. TryEnrichDriverUpdateIssue calls GetPackageInfo for each
 * device, then maps the chosen package's category to a device type and a new issue ID. The RPC and
 * parsing steps log exceptions and return null or false, and enrichment runs one call at a time
 * behind a static semaphore.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using VelleDex.ContractHandlers;

namespace CalmeZo.SystemUpdate
{
    public static class SystemUpdateApi
    {
        /// <summary>
        /// Placed in the envelope's Contract field; together with the command name below it selects
        /// the operation sent to the RPC endpoint.
        /// </summary>
        private const string ContractName = "SystemOptimization.SystemUpdate";

        private const string CommandGetAvailableUpdates = "Get-AvailableUpdates";

        /// <summary>
        /// Get available drivers update package information from system updates.
        /// </summary>
        /// <param name="request">UpdateInformationRequest（optional）</param>
        /// <returns>Null if parsing failed or request failed.</returns>
        public static UpdateInformationResponse GetAvailableUpdates(UpdateInformationRequest request)
        {
            try
            {
                // A new client is built on every call, so nothing is cached or shared between
                // queries.
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                // A null request falls back to serializing a fresh default request, so a payload
                // is still sent.
                var payloadJson = request?.ToJson() ?? new UpdateInformationRequest().ToJson();
                // The request JSON is stored as a string in Payload and the whole envelope is
                // serialized again, so the payload travels as JSON inside JSON.
                var rawRequest = new Request()
                {
                    Contract = ContractName,
                    Command = CommandGetAvailableUpdates,
                    Payload = payloadJson
                }.ToJson();

                LogUtil.Logger.Info($"SystemUpdateApi: UpdateRequest {rawRequest}");

                var responseJson = rpcClient.MakeRequest(rawRequest, null, null);

                LogUtil.Logger.Info($"SystemUpdateApi: UpdateInformationResponse {responseJson}");

                // The reply is parsed in two stages, first the envelope and then its Payload
                // string into the typed response. A null at either stage makes this method return
                // null, so callers cannot tell which stage failed.
                var wrapper = Response.FromJson(responseJson);
                if (wrapper == null)
                {
                    LogUtil.Logger.Info("SystemUpdateApi: Raw response is null.");
                    return null;
                }

                // Parse the business payload into strongly-typed object
                var result = Serialization<UpdateInformationResponse>.FromJson(wrapper.Payload);

                if (result == null)
                {
                    LogUtil.Logger.Info("SystemUpdateApi: UpdateInformationResponse parsing returned null.");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the client, either parse or logging ends here as null. Only
                // the message is logged, not the stack trace.
                LogUtil.Logger.Info("SystemUpdateApi.GetAvailableUpdates exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// CI-friendly judgment: Is there any driver update?
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="response">request result</param>
        /// <returns>true：有可用驱动更新；false：无 / 查询失败 / 字段缺失等情况</returns>
        public static bool HasValidUpdates(UpdateInformationRequest request, out UpdateInformationResponse response)
        {
            // The response is assigned before any check, so callers can inspect it even when false
            // is returned.
            response = GetAvailableUpdates(request);

            if (response == null) return false;

            // status == "0" 且 updateList 中存在 PackageID 非空的记录
            bool statusOk = string.Equals(response.Status, "0", StringComparison.OrdinalIgnoreCase);
            // Whitespace-only IDs do not count. Example: Status "0" with entries whose PackageID
            // values are " " and "P1" gives true. Status "1", or a null or empty list, gives
            // false.
            bool hasValidPackage = response.UpdateList != null &&
                                   response.UpdateList.Exists(p => !string.IsNullOrWhiteSpace(p.PackageID));

            if (statusOk && hasValidPackage)
            {
                // Count is the size of the whole list, including entries that have no PackageID.
                LogUtil.Logger.Info($"SystemUpdateApi: Found valid updates. Count={response.UpdateList.Count}");
                return true;
            }
            else
            {
                LogUtil.Logger.Info("SystemUpdateApi: No valid updates per criteria (status==0 AND packageID present).");
                return false;
            }
        }

        // ==================== Driver issue enrichment ====================

        private static readonly System.Threading.SemaphoreSlim _enrichmentSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Enrich a driver issue payload with update package information.
        /// </summary>
        public static bool TryEnrichDriverUpdateIssue(string payload, out string enrichedPayload)
        {
            // The out value starts as the input, so every false return hands the payload back
            // unchanged.
            enrichedPayload = payload;
            // The semaphore's initial and maximum counts of 1 let only one thread enrich at a
            // time. Wait has no timeout, so the RPC calls made inside hold up other callers until
            // the finally block releases it.
            _enrichmentSemaphore.Wait();
            try
            {
                LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: payload " + payload);
                //step1 judge the payload for driver missing/driver yellow mark.
                var issue = Evritra.VantageService.Utilities.SerializeUtil.Serialization<IssueNotification>.FromJson(payload);
                LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: Issue " + issue?.ToJson());

                if (issue == null || string.IsNullOrWhiteSpace(issue.IssueData))
                {
                    LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: Issue or IssueData is null.");
                    return false;
                }
                // Issue IDs found in neither constant array are not driver issues and return false
                // right after logging.
                bool isDriverMissing = Array.Exists(IssueConstants.DriverMissingIssueIds, x => x == issue.IssueId);
                bool isDriverYellowMark = Array.Exists(IssueConstants.DriverYellowMarkIssueIds, x => x == issue.IssueId);
                LogUtil.Logger.Info($"TryEnrichDriverUpdateIssue: isDriverMissing={isDriverMissing}, isDriverYellowMark={isDriverYellowMark}");
                if (!isDriverMissing && !isDriverYellowMark)
                {
                    return false;
                }
                //step2 get the query hardware id from the payload and do query
                DeviceIssueinfo matchedInfo = null;
                UpdatePackageInfo packageInfo = null;

                // YellowMark: issue data is a single DeviceIssueinfo
                if (isDriverYellowMark)
                {
                    // When an ID is in both lists, this branch decides how the data is parsed.
                    // GetIssueIdFromCategory checks the missing flag first, though, so the new ID
                    // would still be "common_driver_missing".
                    var yellowInfo = Evritra.VantageService.Utilities.SerializeUtil.Serialization<DeviceIssueinfo>.FromJson(issue.IssueData);
                    // A null object, a null hardware ID list and an empty list all stop here
                    // without an RPC call.
                    if (yellowInfo?.hardwareId == null || yellowInfo.hardwareId.Count == 0)
                    {
                        LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: YellowMark DeviceIssueinfo or hardwareId missing.");
                        return false;
                    }
                    matchedInfo = yellowInfo;
                    packageInfo = GetPackageInfo(yellowInfo.hardwareId);
                }
                else
                // DriverMissing: issue data is List<DeviceIssueinfo>, iterate to find valid match
                {
                    // Missing-driver data is a JSON array. It has its own try so that a malformed
                    // list logs a specific message instead of the generic one.
                    List<DeviceIssueinfo> deviceList = null;
                    try
                    {
                        deviceList = JsonConvert.DeserializeObject<List<DeviceIssueinfo>>(issue.IssueData);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Info($"TryEnrichDriverUpdateIssue: Failed to parse DriverMissing IssueData list: {ex.Message}");
                        return false;
                    }

                    if (deviceList == null || deviceList.Count == 0)
                    {
                        LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: DriverMissing device list is empty.");
                        return false;
                    }

                    // Devices are tried in order, with one RPC per device that has hardware IDs.
                    // The first package with a PackageID wins, and later devices are not queried.
                    // Example: the first device has no IDs, the second gets null and the third
                    // gets package P, so the third is chosen.
                    foreach (var device in deviceList)
                    {
                        if (device?.hardwareId == null || device.hardwareId.Count == 0)
                        {
                            continue;
                        }
                        var candidate = GetPackageInfo(device.hardwareId);
                        if (candidate != null && !string.IsNullOrWhiteSpace(candidate.PackageID))
                        {
                            matchedInfo = device;
                            packageInfo = candidate;
                            break;
                        }
                    }
                }

                // The yellow-mark path can reach this point with a null package or a blank ID. The
                // missing path reaches it when no device matched.
                if (packageInfo == null || string.IsNullOrWhiteSpace(packageInfo.PackageID))
                {
                    LogUtil.Logger.Info("TryEnrichDriverUpdateIssue: No valid update package found.");
                    return false;
                }

                // Step3: Determine issue type from the package Category field
                string deviceType = GetDeviceTypeFromCategory(packageInfo.Category);

                string issueType;
                if (!string.IsNullOrWhiteSpace(deviceType))
                {
                    issueType = deviceType;
                }
                else
                {
                    // Fallback to device type if category is not available
                    issueType = matchedInfo?.deviceType;
                }

                // Step4: Update Issue.IssueId based on Category and yellow/missing type
                // Mapping: [Category + yellow/missing -> IssueId]
                // audio/camera/touchpad + missing -> "common_driver_missing"
                // audio + yellow -> "audio_device_exclamation"
                // camera + yellow -> "camera_device_exclamation"
                // touchpad + yellow -> "touchpad_driver_exclamation"
                string newIssueId = GetIssueIdFromCategory(packageInfo.Category, isDriverMissing, isDriverYellowMark);
                // A category with no mapping, such as "BIOS", gives null and returns false.
                // IssueId has been changed only on the in-memory object, and enrichedPayload still
                // holds the original text.
                if (!string.IsNullOrWhiteSpace(newIssueId))
                {
                    issue.IssueId = newIssueId;
                }
                else
                {
                    return false;
                }

                // Step5: Populate DriverUpdateInformation
                {
                    // Null package fields become empty strings, so DriverUpdateInformation never
                    // carries null for these four values.
                    string date = packageInfo.PackageReleaseDate ?? string.Empty;
                    string size = packageInfo.PackageSize ?? string.Empty;
                    string packageId = packageInfo.PackageID ?? string.Empty;
                    string packageDesc = packageInfo.PackageDesc ?? string.Empty;

                    var driverUpdateInfo = new DriverUpdateInformation
                    {
                        DeviceType = issueType,
                        Date = date,
                        Size = size,
                        PackageId = packageId,
                        PackageDesc = packageDesc
                    };

                    // The original device data is replaced, so the enriched payload no longer
                    // contains the hardware ID list.
                    issue.IssueData = driverUpdateInfo.ToJson();
                }
                // enrichedPayload changes only here, after every earlier step has succeeded.
                enrichedPayload = issue.ToJson();
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"TryEnrichDriverUpdateIssue exception: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, and pairs with the
                // single Wait above.
                _enrichmentSemaphore.Release();
            }
        }

        /// <summary>
        /// Query system updates for a package info by hardware ID(s).
        /// </summary>
        public static UpdatePackageInfo GetPackageInfo(List<string> hardwareIds)
        {
            try
            {
                // No RPC is made for null or empty input.
                if (hardwareIds == null || hardwareIds.Count == 0)
                {
                    return null;
                }

                // Language is the two-letter code of the current UI culture, for example "en" or
                // "de". The hardware IDs are copied into a new list, so the request does not share
                // the caller's list.
                var updateInfoRequest = new UpdateInformationRequest
                {
                    Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "en",
                    AppName = string.Empty,
                    Hwids = new List<string>(hardwareIds)
                };

                UpdateInformationResponse response = GetAvailableUpdates(updateInfoRequest);
                if (response == null)
                {
                    return null;
                }

                // Same success rule as HasValidUpdates: status must be "0" and the list must be
                // non-empty.
                bool statusOk = string.Equals(response.Status, "0", StringComparison.OrdinalIgnoreCase);
                if (!statusOk || response.UpdateList == null || response.UpdateList.Count == 0)
                {
                    return null;
                }

                // PackageInfo: and Category properties to match the device type
                var matched = response.UpdateList.Find(p =>
                    !string.IsNullOrWhiteSpace(p.PackageID) &&
                    !string.IsNullOrWhiteSpace(GetDeviceTypeFromCategory(p.Category)));

                // A package whose category maps to a device type is preferred. Example: entries A
                // with "BIOS" and B with "Audio Drivers" return B. With only A, the fallback
                // returns A, and TryEnrichDriverUpdateIssue later rejects it because "BIOS" maps
                // to no issue ID.
                if (matched != null)
                {
                    return matched;
                }

                // Fallback to any package with PackageID
                return response.UpdateList.Find(p => !string.IsNullOrWhiteSpace(p.PackageID));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"SystemUpdateApi.GetPackageInfo exception: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Uses case-insensitive substring tests in a fixed order: audio, then camera, then mouse,
        /// keyboard or pen, which all map to "touchpad". The first hit wins, so "Audio and Camera"
        /// gives audio and "Keyboard" gives touchpad. Blank or unmatched text gives null.
        /// </summary>
        private static string GetDeviceTypeFromCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
                return null;

            if (category.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0)
                return "audio";
            if (category.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0)
                return "camera";
            if (category.IndexOf("mouse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                category.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                category.IndexOf("pen", StringComparison.OrdinalIgnoreCase) >= 0)
                return "touchpad";

            return null;
        }
        /// <summary>
        /// Get IssueId based on Category and abnormal type (missing/yellow).
        /// </summary>
        /// <param name="category">Driver category from update information.</param>
        /// <param name="isMissing">True if driver is missing.</param>
        /// <param name="isYellowMark">True if device has yellow mark.</param>
        /// <returns>IssueId string or null if no match.</returns>
        public static string GetIssueIdFromCategory(string category, bool isMissing, bool isYellowMark)
        {
            // An unmapped category returns null before either flag is looked at.
            string deviceType = GetDeviceTypeFromCategory(category);
            if (string.IsNullOrWhiteSpace(deviceType))
                return null;

            // Missing takes precedence over yellow mark, and all three device types share one
            // missing-driver ID.
            if (isMissing)
            {
                switch (deviceType)
                {
                    case "audio":
                        return "common_driver_missing";
                    case "camera":
                        return "common_driver_missing";
                    case "touchpad":
                        return "common_driver_missing";
                    default:
                        return null;
                }
            }
            else if (isYellowMark)
            {
                switch (deviceType)
                {
                    case "audio":
                        return "audio_device_exclamation";
                    case "camera":
                        return "camera_device_exclamation";
                    case "touchpad":
                        return "touchpad_driver_exclamation";
                    default:
                        return null;
                }
            }
            // Reached only when neither flag is set.
            return null;
        }
    }
}
