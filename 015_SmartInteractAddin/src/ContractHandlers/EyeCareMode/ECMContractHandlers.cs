/*
 * Answers two eye-care contract commands by turning the JSON request payload into a setting list
 * and handing it to the NightLight singleton. The get command reads the ApiCapability and Source
 * items to decide between a capability query and a current-settings query, and which resource
 * version to use. The set command passes the whole list straight through. Both always return a
 * Success response with the serialized result, even when nothing was read or written.
 */
namespace SmartInteractAddin.ContractHandlers.EyeCareMode
{
    using Evritra.VantageService.Utilities.Contract;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using global::SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
    using global::SmartInteractAddin.PayloadTypes.EyeCareMode;

    /// <summary>
    /// ECM services.
    /// </summary>
    public class ECMContractHandlers
    {
        /// <summary>
        /// SmartInteractAddin EyeCareMode Night Light instance
        /// </summary>
        private static NightLight nightLightInstance;
        /// <summary>
        /// Get all ECM settings.
        /// </summary>
        /// <param name="request">The contract request of incoming.</param>
        /// <param name="reportProgress">The contract response of outcoming.</param>
        /// <returns>Returns the response.</returns>
        public static Response GetAllECMSettingsHandleCommand(Request request, Action<Response> reportProgress)
        {
            // Read again on every call, so the handler never depends on another command having run
            // first.
            nightLightInstance = NightLight.Instance;
            // Deserialization runs outside the try, so a malformed payload throws to the caller
            // instead of producing an empty list.
            CTempSettingsRequest tempSettingsRequest = JsonConvert.DeserializeObject<CTempSettingsRequest>(request.Payload);
            CTempSettingsResponse tempSettingsResponse = new CTempSettingsResponse();
            try
            {
                // Defaults are DDC/CI on and VERSION3; only a Source item can change them.
                bool ddcciEnable = true;
                VERSION resourceVersion = VERSION.VERSION3;
                // Handle BG not support
                if (tempSettingsRequest.List.Items != null && tempSettingsRequest.List.Items.Exists(
                    o => o.Key == CTempContractConstants.Get.VarOsVersion))
                {
                    // Only the first ApiCapability item is used, and its value is matched as a
                    // case-insensitive substring.
                    int apiCapabilityIndex = tempSettingsRequest.List.Items.FindIndex(o => o.Key == "ApiCapability");
                    if (apiCapabilityIndex >= 0 && tempSettingsRequest.List.Items[apiCapabilityIndex].Value.ToUpper().Contains("TRUE"))
                    {
                        int indexSource = tempSettingsRequest.List.Items.FindIndex(o => o.Key == "Source");
                        if (indexSource >= 0)
                        {
                            string source = tempSettingsRequest.List.Items[indexSource].Value.ToUpper();
                            // Example: Source "bg 4.x" becomes "BG 4.X", which turns DDC/CI off
                            // and picks VERSION4.
                            if (source.Contains("BG"))
                            {
                                ddcciEnable = false;
                            }

                            if (source.Contains("3.X"))
                            {
                                resourceVersion = VERSION.VERSION3;
                            }
                            else if (source.ToUpper().Contains("4.X"))
                            {
                                resourceVersion = VERSION.VERSION4;
                            }
                        }

                        // A TRUE capability request asks only for the capability list;
                        // resourceVersion is computed here but not passed on.
                        tempSettingsResponse.List = nightLightInstance.GetApiCapability(ddcciEnable);
                    }
                    else if (apiCapabilityIndex >= 0 && tempSettingsRequest.List.Items[apiCapabilityIndex].Value.ToUpper().Contains("FALSE"))
                    {
                        int indexSource = tempSettingsRequest.List.Items.FindIndex(o => o.Key == "Source");
                        if (indexSource >= 0)
                        {
                            string source = tempSettingsRequest.List.Items[indexSource].Value.ToUpper();
                            if (source.Contains("BG"))
                            {
                                ddcciEnable = false;
                            }

                            if (source.Contains("3.X"))
                            {
                                resourceVersion = VERSION.VERSION3;
                            }
                            else if (source.ToUpper().Contains("4.X"))
                            {
                                resourceVersion = VERSION.VERSION4;
                            }
                        }

                        tempSettingsResponse.List = nightLightInstance.GetCurrentSettings(ddcciEnable, resourceVersion);
                    }
                    else if (apiCapabilityIndex < 0)
                    {
                        int indexSource = tempSettingsRequest.List.Items.FindIndex(o => o.Key == "Source");
                        if (indexSource >= 0)
                        {
                            string source = tempSettingsRequest.List.Items[indexSource].Value.ToUpper();
                            if (source.Contains("BG"))
                            {
                                ddcciEnable = false;
                            }

                            // Here the two version checks are separate ifs, unlike the else-if
                            // above. For a source such as "3.X 4.X", this branch ends on VERSION4,
                            // while the earlier branches stay on VERSION3.
                            if (source.Contains("3.X"))
                            {
                                resourceVersion = VERSION.VERSION3;
                            }

                            if (source.ToUpper().Contains("4.X"))
                            {
                                resourceVersion = VERSION.VERSION4;
                            }
                        }

                        tempSettingsResponse.List = nightLightInstance.GetCurrentSettings(ddcciEnable, resourceVersion);
                    }
                }
                else
                {
                    tempSettingsResponse.List = new SettingList();
                }
            }
            catch
            {
                // Any failure during the lookups is swallowed and reported as an empty list with a
                // Success status.
                tempSettingsResponse.List = new SettingList();
            }

            return new Response
            {
                Type = ResponseType.Success,
                Payload = JsonConvert.SerializeObject(tempSettingsResponse),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }

        /// <summary>
        /// Sets the ECM settings.
        /// </summary>
        /// <param name="request">The contract request of incoming.</param>
        /// <param name="reportProgress">The contract response of outcoming.</param>
        /// <returns>Returns the response.</returns>
        public static Response SetECMSettingsCommand(Request request, Action<Response> reportProgress)
        {
            nightLightInstance = NightLight.Instance;
            CTempSettingsRequest adaptiveCoolingSettingRequest = JsonConvert.DeserializeObject<CTempSettingsRequest>(request.Payload);
            CTempSettingsResponse tempSettingsResponse = new CTempSettingsResponse();
            // Neither the list nor its Items is null-checked, and there is no try, so a request
            // without them throws to the caller.
            SettingList settings = adaptiveCoolingSettingRequest.List;
            // Settings are written only when the VarOsVersion key is present; otherwise the
            // response carries the default List and still reports Success.
            if (settings.Items.Exists(o => o.Key == CTempContractConstants.Get.VarOsVersion))
            {
                tempSettingsResponse.List = nightLightInstance.SetCurrentSettings(settings);
            }

            return new Response
            {
                Type = ResponseType.Success,
                Payload = JsonConvert.SerializeObject(tempSettingsResponse),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }
    }
}
