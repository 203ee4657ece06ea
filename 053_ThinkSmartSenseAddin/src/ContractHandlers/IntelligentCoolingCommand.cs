/*
 * Serves the intelligent cooling get and set commands for a request dispatcher, turning JSON
 * payloads into calls on GetITSSettings and SetITSSetting and wrapping the results in a Response.
 * A get starts fourteen reads on the thread pool, waits for all of them, and returns them in a
 * fixed order as a SmartSenseSettingsResponse. A set parses a SmartSenseSettingsRequest, routes
 * each setting in its first list entry to a helper by key, and reports the helper's integer result
 * in a CommonResponse. Both handlers block on their tasks with Result and turn any exception into
 * ErrorCodeType.Unknown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    public static class IntelligentCoolingCommand
    {
        /// <summary>
        /// Delegate forms of GetHandler and SetHandler that match the dispatcher's CommandHandler
        /// signature.
        /// </summary>
        public static readonly Entry.RequestDispatcher.CommandHandler GetCommand = GetHandler;
        public static readonly Entry.RequestDispatcher.CommandHandler SetCommand = SetHandler;

        /// <summary>
        /// Builds the settings list by blocking on RunGetSettingTasks, so the list order matches
        /// the task array there. On success only Payload and ErrorDesc are set. If any read throws,
        /// Result raises an AggregateException and the catch sets ErrorCode to Unknown (3) before
        /// Payload is assigned, so one failing read loses the whole response.
        /// </summary>
        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            var retError = new Response();
            try
            {
                SmartSenseSettingsResponse smartSenseSettingResponse = new SmartSenseSettingsResponse();
                foreach (var settingList in RunGetSettingTasks().Result)
                {
                    smartSenseSettingResponse.SettingList.Add(settingList);
                }
                retError.Payload = smartSenseSettingResponse.ToJson();
                retError.ErrorDesc = "Success";
            }
            catch(Exception Error)
            {
                retError.ErrorCode = (int)ErrorCodeType.Unknown;
            }
            return retError;
        }


        /// <summary>
        /// Starts all fourteen reads at once against one shared GetITSSettings instance, so its
        /// getters run concurrently. Task.WhenAll yields results in array order, not completion
        /// order: t1's toggle state is always element 0 and t18's energy saver setting is element
        /// 13. The returned task faults if any read faults.
        /// </summary>
        private static async Task<Setting[]> RunGetSettingTasks()
        {
            GetITSSettings getITSSettings = new GetITSSettings();
            var t1 = Task.Run(() =>
            {
                return getITSSettings.getToggleStateForCQLorTIO();
            });

            var t2 = Task.Run(() =>
            {
                return getITSSettings.getFHPState();
            });

            var t6 = Task.Run(() =>
            {
                return getITSSettings.getMMCState();
            });

            var t7 = Task.Run(() =>
            {
                return getITSSettings.getPSCState();
            });

            var t8 = Task.Run(() =>
            {
                return getITSSettings.getToastState();
            });

            var t9 = Task.Run(() =>
            {
                return getITSSettings.getAMTValue();
            });

            var t10 = Task.Run(() =>
            {
                return getITSSettings.getITSVantageDescriptionType();
            });

            var t11 = Task.Run(() =>
            {
                return getITSSettings.getPowerControllerStatus();
            });

            var t13 = Task.Run(() =>
            {
                return getITSSettings.getBalancedModeState();
            });

            var t14 = Task.Run(() =>
            {
                return getITSSettings.getDisplayBrightnessControlStatus();
            });

            var t15 = Task.Run(() =>
            {
                return getITSSettings.getDynamicAppTuningInfo();
            });

            var t16 = Task.Run(() =>
            {
                return getITSSettings.getPowerModeSetting();
            });

            var t17 = Task.Run(() =>
            {
                return getITSSettings.getBackgroundPowerReductionSetting();
            });

            var t18 = Task.Run(() =>
            {
                return getITSSettings.getEnergySaverSetting();
            });

            // This order fixes the order of SettingList in the response, and the gaps in the
            // variable numbers leave no gaps in the array.
            Task<Setting>[] taskArray =
            {
                t1,
                t2,
                t6,
                t7,
                t8,
                t9,
                t10,
                t11,
                t13,
                t14,
                t15,
                t16,
                t17,
                t18
            };

            return await Task.WhenAll(taskArray);
        }




        /// <summary>
        /// Returns ErrorCode Unknown (3) with no payload for a null or empty payload. Otherwise it
        /// applies each setting of the first SettingList entry in sequence, and each call finishes
        /// before the next starts. A null request or null SettingList skips the loop and reports
        /// Value "0". An empty SettingList makes FirstOrDefault return null, so reading Setting
        /// throws and the catch reports Unknown.
        /// </summary>
        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            var retError = new Response();
            ErrorCodeType ErrorCode = ErrorCodeType.Unknown;
            try
            {
                // Each matched key overwrites this value, so the reported value comes only from
                // the last recognised setting; for example, Automatic then MMC reports the MMC
                // result. It stays 0 when no key matches.
                int results = 0;
                if (string.IsNullOrEmpty(payload))
                {
                    retError.ErrorCode = (int)ErrorCode;
                    return retError;
                }

                SmartSenseSettingsRequest requestData = Evritra.VantageService.Utilities.SerializeUtil.Serialization<SmartSenseSettingsRequest>.FromJson(payload);

                if (requestData != null && requestData.SettingList != null)
                {
                    foreach (Setting Setting in requestData.SettingList.FirstOrDefault().Setting)
                    {
                        // Keys are compared with ordinal, case-sensitive string equality against
                        // the Get constants. A key that matches none of them is skipped without
                        // error.
                        if (Setting.Key == SmartSenseContractConstants.Get.szAutomatic)
                        {
                            results = RunSetCQLTIOToggleState(Setting.Value).Result;
                        }
                        else if (Setting.Key == SmartSenseContractConstants.Get.szMMC)
                        {
                            results = RunSetMMCSetting(Setting.Value).Result;
                        }
                        else if (Setting.Key == SmartSenseContractConstants.Get.szFHP)
                        {
                            results = RunSetFHPSetting(Setting.Value);
                        }
                        else if (Setting.Key == SmartSenseContractConstants.Get.szPowerControllerSetting)
                        {
                            results = RunSetPowerControllerSetting(Setting.Value).Result;
                        }
                        else if(Setting.Key == SmartSenseContractConstants.Get.szDisplayBrightnessControlSetting)
                        {
                            results = RunSetDisplayBrightnessControlSetting(Setting.Value).Result;
                        }
                        else if(Setting.Key == SmartSenseContractConstants.Get.szDispatcher)
                        {
                            results = RunSetDispatcherSetting(Setting.Value).Result;
                        }
                        else if(Setting.Key == SmartSenseContractConstants.Get.szPowerMode)
                        {
                            results = RunSetPowerModeSetting(Setting.Value).Result;
                        }
                        else if(Setting.Key == SmartSenseContractConstants.Get.szBGPR)
                        {
                            results = RunSetBackgroundPowerReductionSetting(Setting.Value).Result;
                        }
                    }

                }

                ///Write result
                var result = new CommonResponse();
                // Success is reported whenever parsing and every matched call finish without
                // throwing, whatever integer the last call returned.
                result.Value = results.ToString();
                retError.Payload = result.ToJson();
                retError.ErrorDesc = "Success";
            }
            catch (Exception Error)
            {
                // Any failure ends here, including exceptions from JSON parsing and helper
                // exceptions surfaced through Result. Payload stays unset.
                retError.ErrorCode = (int)ErrorCodeType.Unknown;
            }
            return retError;
        }


        /// <summary>
        /// Each Run helper creates its own SetITSSetting and runs one call on the thread pool.
        /// SetHandler blocks on the task with Result, so a setter exception reaches it wrapped in
        /// an AggregateException.
        /// </summary>
        private static async Task<int> RunSetCQLTIOToggleState(string setting)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.SetCQLTIOToggleSetting(setting);
            });
        }
        private static async Task<int> RunSetMMCSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.SetMMCSetting(value);
            });
        }

        /// <summary>
        /// Makes no call and always returns 0, so an FHP key reports 0 whatever its value.
        /// </summary>
        private static int RunSetFHPSetting(string value)
        {
            return 0;
        }
        private static async Task<int> RunSetPowerControllerSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.setPowerControllerSetting(value);
            });
        }
        private static async Task<int> RunSetDisplayBrightnessControlSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.setDisplayBrightnessControlSetting(value);
            });
        }
        private static async Task<int> RunSetDispatcherSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.setDispatcherSetting(value);
            });
        }
        private static async Task<int> RunSetPowerModeSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.setPowerModeSetting(value);
            });
        }
        private static async Task<int> RunSetBackgroundPowerReductionSetting(string value)
        {
            SetITSSetting _RequestAgent = new SetITSSetting();
            return await Task.Run(() =>
            {
                return _RequestAgent.setBackgroundPowerReductionSetting(value);
            });
        }
    }
}
