/*
 * Collects device-setting metrics by sending JSON requests (each with a Contract, a Command and a
 * Payload) through the shared _rpcClient, then parsing the response envelope with
 * Serialization<Response> into an error code and a payload. Each collector follows the same path:
 * log the raw response, skip a null response, stop early through UpdateCancelLabel when
 * IsServiceRPCNotAavailable accepts the error code, then deserialize the payload and copy entries
 * into a static dictionary. Smart feature and battery data go into their own dictionaries and are
 * formatted and sent through SendSettingsMetrics. The productivity and audio getters only add
 * entries to _settingsDictionary, and most of them also to _baiyingSettingsDic; they do not send
 * anything. GetDeviceInfoAndFilter sets the isThink, isSMode and isARM flags, and
 * ProductivityDataCollectionCondition reads isSMode and isARM, so the device info must be fetched
 * first for that check to be meaningful.
 */
using GarneVel.AddinInterface;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
		#region SmartFeature

		/// <summary>
		/// Refills _smartFeatureDictionary from the detection metrics service and sends it when
		/// _bSendVanMetrics is set. Every exception, including a duplicate-key ArgumentException
		/// from Dictionary.Add, is caught and only logged.
		/// </summary>
		private static void CollectSmartFeatureMetrics()
		{
			try
			{
				LogUtil.Logger.Info("CollectSmartFeatureMetrics Entry.");

				if (CollectSmartFeaturesMetricsHYP())
				{
					// The dictionary is cleared before the request so that a previous run's
					// entries cannot collide with new keys. If the request fails, an empty set is
					// sent.
					_smartFeatureDictionary.Clear();

					var request = new Request
					{
						Contract = "SystemManagement.DetectionMetrics",
						Command = "Get-DetectionHeartBeatMetrics",
						Payload = ""
					};

					var response = _rpcClient.MakeRequest(request.ToJson());

					LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]{Environment.NewLine}request:{Environment.NewLine}{request.Payload}response:{Environment.NewLine}{response}{Environment.NewLine}");

					if (response != null)
					{
						var errCode = Serialization<Response>.FromJson(response).ErrorCode;
						// An early return here skips the send entirely, so nothing is reported for
						// this run.
						if (IsServiceRPCNotAavailable(errCode))
						{
							UpdateCancelLabel(errCode, "CollectSmartFeatureMetrics");
							return;
						}
						var payloadString = Serialization<Response>.FromJson(response).Payload;

						if (payloadString != null)
						{
							var responseData = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.SEMetrics.SEMetricsResponse>(payloadString);

							if (responseData != null && responseData.SettingList != null)
							{
								foreach (var Setting in responseData.SettingList)
								{
									// The response can carry settings from several sources. Only
									// those whose Source is exactly "SmartFeature", compared
									// case-sensitively, are kept.
									if (string.Equals(Setting.Source, "SmartFeature", StringComparison.Ordinal))
									{
										_smartFeatureDictionary.Add(Setting.Key, Setting.Value);
									}
								}
							}
						}
					}

					// This is reached even when the response or payload was null, and in that case
					// it sends the now-empty dictionary.
					if (_bSendVanMetrics)
					{
						SendSettingsMetrics(ref _smartFeatureDictionary, Services.EventLogger.MetricsApp.SmartFeature);
						LogUtil.Logger.Info("Finish sending Smart Feature Metrics");
					}
				}
				else
				{
					LogUtil.Logger.Info("CollectSmartFeatureMetrics HYP Disable. Don't collect Smart Feature metrics.");
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"CollectSmartFeatureMetrics Exception: {ex.Message}");
			}
		}

		#endregion SmartFeature

		#region battery data

		/// <summary>
		/// Merges two RPC results into _batteryBigDataDictionary: the generic battery data
		/// settings, then up to four fields from the first battery reported by the battery
		/// information service. It sends the result only when at least one entry was gathered. The
		/// two flags only gate whether any work is done; the data always goes through
		/// SendSettingsMetrics.
		/// </summary>
		private static void CollectBatteryBigDataMetrics(bool sendVanMetrics, bool bSendBaiyingMetrics)
		{
			try
			{
				LogUtil.Logger.Info("CollectBatteryBigDataMetrics Entry");

				if (sendVanMetrics || bSendBaiyingMetrics)
				{
					if (CollectBatteryBigDataMetricsHYP())
					{
						// Runs only when DoseBatteryBidDataCollecCycleMatch allows it, so the
						// collection time updated further down controls how often this block runs.
						if (DoseBatteryBidDataCollecCycleMatch())
						{
							// Cleared once here and then filled by both requests, so entries from
							// the first request survive into the second step.
							_batteryBigDataDictionary.Clear();

							var request_Battery = new Request
							{
								Contract = "SystemManagement.BatteryDataCollection",
								Command = "Get-BatteryData",
								Payload = "",
							};

							var response_Battery = _rpcClient.MakeRequest(request_Battery.ToJson());

							LogUtil.Logger.Info($"Response for [{request_Battery.Contract}]: [{request_Battery.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Battery.Payload}response:{Environment.NewLine}{response_Battery}{Environment.NewLine}");

							if (response_Battery != null)
							{
								var errCode_BatteryData = Serialization<Response>.FromJson(response_Battery).ErrorCode;
								if (IsServiceRPCNotAavailable(errCode_BatteryData))
								{
									UpdateCancelLabel(errCode_BatteryData, "CollectBatteryBigDataMetrics");
									return;
								}

								var payload_BatteryData = Serialization<Response>.FromJson(response_Battery).Payload;

								if (payload_BatteryData != null)
								{
									var responseData = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.SEMetrics.SEMetricsResponse>(payload_BatteryData);

									if (responseData != null && responseData.SettingList != null)
									{
										foreach (var Setting in responseData.SettingList)
										{
											// Only settings whose Source is exactly
											// "BatteryBigData" are taken; those from other sources
											// in the same list are ignored.
											if (string.Equals(Setting.Source, "BatteryBigData", StringComparison.Ordinal))
											{
												_batteryBigDataDictionary.Add(Setting.Key, Setting.Value);
											}
										}
									}
								}
							}

							// A second request is sent whether or not the first one returned data.
							// Its fields are added to the same dictionary under fixed keys.
							var request_BatteryInformation = new Request
							{
								Contract = "SystemInformation.Battery",
								Command = "Get-BatteryInformation",
								Payload = "",
							};

							var response_BatteryInformation = _rpcClient.MakeRequest(request_BatteryInformation.ToJson());

							LogUtil.Logger.Info($"Response for [{request_BatteryInformation.Contract}]: [{request_BatteryInformation.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_BatteryInformation.Payload}response:{Environment.NewLine}{response_BatteryInformation}{Environment.NewLine}");

							if (response_BatteryInformation != null)
							{
								var errCode_SystemBattery = Serialization<Response>.FromJson(response_BatteryInformation).ErrorCode;
								// Returning here drops any entries already taken from the first
								// response: they stay in the dictionary unsent until the next run
								// clears it.
								if (IsServiceRPCNotAavailable(errCode_SystemBattery))
								{
									UpdateCancelLabel(errCode_SystemBattery, "CollectBatteryBigDataMetrics");
									return;
								}

								var payload_BatteryInformation = Serialization<Response>.FromJson(response_BatteryInformation).Payload;

								if (payload_BatteryInformation != null)
								{
									var batteryInfoResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<HeartbeatMetrics.Model.BatteryInformation.BatteryInformationResponse>(payload_BatteryInformation);

									// An empty list skips the copy, but the send check below still
									// runs on whatever the first request produced.
									if (batteryInfoResponseObj != null && batteryInfoResponseObj.BatteryInformationList.Length > 0)
									{
										// The keys are fixed, so with more than one battery the
										// loop stops after the first item. Only the first battery
										// is recorded in that case.
										foreach (var item in batteryInfoResponseObj.BatteryInformationList)
										{
											if (!string.IsNullOrEmpty(item.ManufactureName))
											{
												_batteryBigDataDictionary.Add("Features.HardwareSettings.BatteryBigData.BatteryInformation.BatteryBrand", item.ManufactureName);
											}

											// Zero or negative values are left out rather than
											// sent. For example, DesignCapacity 0 with
											// FullChargeCapacity 45000 adds only the real-capacity
											// key, with the value "45000".
											if (item.DesignCapacity > 0)
												_batteryBigDataDictionary.Add("Features.HardwareSettings.BatteryBigData.BatteryInformation.BatteryDesignedCapacity", $"{item.DesignCapacity}");

											if (item.FullChargeCapacity > 0)
												_batteryBigDataDictionary.Add("Features.HardwareSettings.BatteryBigData.BatteryInformation.BatteryRealCapacity", $"{item.FullChargeCapacity}");

											if (item.CycleCount > 0)
												_batteryBigDataDictionary.Add("Features.HardwareSettings.BatteryBigData.BatteryInformation.CycleCount", $"{item.CycleCount}");

											break;
										}
									}
								}

								// The send and the collection-time update sit inside the
								// battery-information null check. A null second response therefore
								// sends nothing, even if the first request filled the dictionary.
								if(_batteryBigDataDictionary?.Count > 0)
								{
									SendSettingsMetrics(ref _batteryBigDataDictionary, Services.EventLogger.MetricsApp.BatteryBigData);

									// The timestamp is updated only after a send with at least one
									// entry. A run that gathered nothing does not reset the cycle.
									UpdateBatteryBigDataCollectionTime();

									LogUtil.Logger.Info("Finish sending BatteryBigdata Metrics");
								}
								else
								{
									LogUtil.Logger.Info("CollectBatteryBigDataMetrics  BatteryBidData CollecCycle Don't Match.");
								}
							}
							else
								LogUtil.Logger.Info("CollectBatteryBigDataMetrics HYP Disable. Don't collect BatteryBigdata Metrics.");
						}
					}
					else
						LogUtil.Logger.Info("CollectBatteryBigDataMetrics sendMetrics is false");
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"CollectBatteryBigDataMetrics Exception: {ex.Message}");
			}
		}

		#endregion battery data

		#region User Engagement

		/// <summary>
		/// Delegates all the work to the UserEngagementDataAgent singleton when either send flag is
		/// set. This method reads no RPC data itself.
		/// </summary>
		private static void CollectUserEngagementData(bool sendVanMetrics, bool bSendBaiyingMetrics)
		{
			if (sendVanMetrics || bSendBaiyingMetrics)
			{
				DeviceSettingsHeartbeatAddin.UserEngagementData.UserEngagementDataAgent.Instance.UploadUserEngagementData();
			}
			else
				LogUtil.Logger.Info("CollectUserEngagementData collectData is false");
		}

		#endregion User Engagement

		/// <summary>
		/// Builds one event string from a dictionary and logs it through EventLogger under the
		/// given MetricsApp. The dictionary is only read here; the ref is never used to replace it.
		/// </summary>
		private static void SendSettingsMetrics(ref Dictionary<string, string> settingsStatusDictionary, Services.EventLogger.MetricsApp metricsApp)
		{
			var eventBuilder = new StringBuilder();

			StringBuilder setting = new StringBuilder();
			foreach (var entry in settingsStatusDictionary)
			{
				// Each key and value pair is formatted with _SettingsFormat in the dictionary's
				// enumeration order.
				setting.AppendFormat(_SettingsFormat, entry.Key, entry.Value);
			}
			// TrimEnd removes every trailing comma, not just one. The joined settings text is then
			// wrapped by _SettingsStatesFormat. An empty dictionary yields the wrapper with an
			// empty inner string.
			eventBuilder.AppendFormat(_SettingsStatesFormat, setting.ToString().TrimEnd(','));

			Services.EventLogger.Instance.Log(eventBuilder.ToString(), metricsApp);
		}

		/// <summary>
		/// Writes the same pair into both _settingsDictionary and _baiyingSettingsDic, so both stay
		/// in step for every productivity key.
		/// </summary>
		static private void AddItemForVanNBaiying(string key, string value)
		{
			// A null, empty or whitespace-only key is dropped silently. A null value is still
			// stored.
			if (string.IsNullOrWhiteSpace(key))
			{
				return;
			}
			// A key that is already present makes Dictionary.Add throw an ArgumentException;
			// callers rely on their own catch blocks. If only the second dictionary already holds
			// the key, the first Add has already gone through.
			_settingsDictionary.Add(key, value);
			_baiyingSettingsDic.Add(key, value);
		}

		#region productivity
		/// <summary>
		/// S mode or ARM short-circuits to false without any RPC. Otherwise the result depends
		/// entirely on the device-filter request.
		/// </summary>
		private static bool ProductivityDataCollectionCondition()
		{
			if (isSMode || isARM)
			{
				LogUtil.Logger.Info("Productivity features not support in SMode or ARM.");
				return false;
			}
			return Productivity_GetAdvancesettingsHYP();
		}

		/// <summary>
		/// Asks the device filter service to evaluate the "HypothesisGroups.AdvancedToolkit"
		/// variable and reads the result as a boolean. It returns false on a null result, on any
		/// text that bool.TryParse rejects, and on any exception.
		/// </summary>
		private static bool Productivity_GetAdvancesettingsHYP()
		{
			bool ret = false;
			try
			{
				var reqest_HYP = new Request
				{
					Contract = "Utilities.DeviceFilter",
					Command = "calc",
					Payload = "{\"var\": \"HypothesisGroups.AdvancedToolkit\"}"
				};

				var result_HYP = _rpcClient.MakeRequest(reqest_HYP.ToJson());

				// The response envelope is unwrapped twice: first Response for its Payload, then
				// the payload as a DevFilterResponse.
				var responseHYP = SerializeUtil.Serialization<Model.DevFilterResponse>.FromJson(Serialization<Response>.FromJson(result_HYP).Payload);

				if (responseHYP.Result != null)
				{
					LogUtil.Logger.Info($"Response for Productivity_GetAdvancesettingsHYP: {responseHYP.Result}");
					// TryParse accepts "true" or "false" in any letter case. Any other text, such
					// as "1" or "yes", leaves ret false.
					bool.TryParse((string)responseHYP.Result, out ret);
					if (ret)
					{
						LogUtil.Logger.Info($"HYP_Productivity enable.");
					}
					else
					{
						LogUtil.Logger.Info("HYP_Productivity disable.");
					}
				}
				else
				{
					LogUtil.Logger.Info("HYP_Productivity failed.");
				}
			}
			catch (Exception ex)
			{
				// Any throw along the way, including a failing cast of Result to string, ends up
				// here as false.
				LogUtil.Logger.Info($"InnerException: {ex.Message}");
				return false;
			}
			return ret;
		}

		/// <summary>
		/// Records which BIOS assistant functions are supported as "True"/"False" strings in both
		/// dictionaries via AddItemForVanNBaiying.
		/// </summary>
		private static void Productivity_GetBIOSAssisFeature()
		{
			try
			{
				var request_Bios = new Request
				{
					Contract = "Bios.Assistant",
					Command = "Get-SupportFunction",
					Payload = ""
				};

				var response_Bios = _rpcClient.MakeRequest(request_Bios.ToJson());

				LogUtil.Logger.Info($"Response for [{request_Bios.Contract}]: [{request_Bios.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Bios.Payload}response:{Environment.NewLine}{response_Bios}{Environment.NewLine}");

				if (response_Bios != null)
				{
					var errCode = Serialization<Response>.FromJson(response_Bios).ErrorCode;
					if (IsServiceRPCNotAavailable(errCode))
					{
						UpdateCancelLabel(errCode, "Productivity_GetBIOSAssisFeature");
						return;
					}

					var payload_Bios = Serialization<Response>.FromJson(response_Bios).Payload;

					if (payload_Bios != null)
					{
						var biosFunctionResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<SelveZo.PayloadTypes.BiosFunction>(payload_Bios);

						if (biosFunctionResponseObj != null)
						{
							// The first five keys come from the BiosFunction flags returned by the
							// service.
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.SecureWipe", biosFunctionResponseObj.SecureWipe ? "True" : "False");
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.SetupUtility", biosFunctionResponseObj.SetupUtility ? "True" : "False");
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.InterruptMenu", biosFunctionResponseObj.InterruptMenu ? "True" : "False");
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.BiosAssistant", biosFunctionResponseObj.BiosAssistant ? "True" : "False");
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.LogoDIY", biosFunctionResponseObj.LogoDIY ? "True" : "False");
							// PCReset and FirmwareInfo are always written as "True" whenever a
							// BiosFunction object was parsed, without reading any field from it.
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.PCReset", "True");
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.FirmwareInfo", "True");
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"InnerException: {ex.Message}");
			}
		}

		/// <summary>
		/// Returns true only when the reported SupportGPUMode is 2 or 3. Every other value, a null
		/// response or payload, an RPC error code or an exception gives false.
		/// </summary>
		private static bool Productivity_GetGPUModeCapability()
		{
			try
			{
				var request_Bios = new Request
				{
					Contract = "Bios.Assistant",
					Command = "Get-BiosCapability",
					Payload = ""
				};

				var response_Bios = _rpcClient.MakeRequest(request_Bios.ToJson());

				LogUtil.Logger.Info($"Response for [{request_Bios.Contract}]: [{request_Bios.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Bios.Payload}response:{Environment.NewLine}{response_Bios}{Environment.NewLine}");

				if (response_Bios != null)
				{
					var errCode = Serialization<Response>.FromJson(response_Bios).ErrorCode;
					if (IsServiceRPCNotAavailable(errCode))
					{
						UpdateCancelLabel(errCode, "Productivity_GetGPUModeCapability");
						return false;
					}

					var payload_Bios = Serialization<Response>.FromJson(response_Bios).Payload;

					if (payload_Bios != null)
					{
						var biosCapsResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<SelveZo.PayloadTypes.BiosCapability>(payload_Bios);

						if (biosCapsResponseObj != null)
						{
							LogUtil.Logger.Info($"Get GPU Mode Caps: {biosCapsResponseObj.SupportGPUMode}");

							// For example, SupportGPUMode 1 or 4 logs "Not for GPU Mode wave1" and
							// falls through to the final return false.
							if (biosCapsResponseObj.SupportGPUMode == 2 || biosCapsResponseObj.SupportGPUMode == 3)
							{
								LogUtil.Logger.Info("Support GPU Mode wave1");
								return true;
							}
							else
								LogUtil.Logger.Info("Not for GPU Mode wave1");
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"InnerException: {ex.Message}");
				return false;
			}
			return false;
		}

		/// <summary>
		/// Reads the GPU mode only when Productivity_GetGPUModeCapability passes, so a device
		/// without that capability costs a single RPC and adds no key.
		/// </summary>
		private static void Productivity_GetGPUMode()
		{
			try
			{
				if (Productivity_GetGPUModeCapability())
				{
					var request_Bios = new Request
					{
						Contract = "Bios.Assistant",
						Command = "Get-GPUMode",
						Payload = ""
					};

					var response_Bios = _rpcClient.MakeRequest(request_Bios.ToJson());

					LogUtil.Logger.Info($"Response for [{request_Bios.Contract}]: [{request_Bios.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Bios.Payload}response:{Environment.NewLine}{response_Bios}{Environment.NewLine}");

					if (response_Bios != null)
					{
						var errCode = Serialization<Response>.FromJson(response_Bios).ErrorCode;
						if (IsServiceRPCNotAavailable(errCode))
						{
							UpdateCancelLabel(errCode, "Productivity_GetGPUMode");
							return;
						}

						var payload_Bios = Serialization<Response>.FromJson(response_Bios).Payload;

						if (payload_Bios != null)
						{
							var gpuModeResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<SelveZo.PayloadTypes.GPUModeStatusData>(payload_Bios);

							if (gpuModeResponseObj != null)
							{
								// Enum.GetName returns null for a numeric value that GPUModeStatus
								// does not define. The GPUMode key is then still added, with a
								// null value.
								string gpuModeStr = Enum.GetName(typeof(SelveZo.PayloadTypes.GPUModeStatus), gpuModeResponseObj.IGPUMode);

								LogUtil.Logger.Info($"GPU mode: {gpuModeStr}");

								AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.GPUMode", gpuModeStr);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"InnerException: {ex.Message}");
			}
		}

		/// <summary>
		/// Adds an IOControl summary key ("True" when at least one item is returned) plus one key
		/// per item, in both dictionaries.
		/// </summary>
		private static void Productivity_GetIOControlStatus()
		{
			try
			{
				var request_Bios = new Request
				{
					Contract = "Bios.Assistant",
					Command = "Get-IOControl",
					Payload = ""
				};

				var response_Bios = _rpcClient.MakeRequest(request_Bios.ToJson());

				LogUtil.Logger.Info($"Response for [{request_Bios.Contract}]: [{request_Bios.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Bios.Payload}response:{Environment.NewLine}{response_Bios}{Environment.NewLine}");

				if (response_Bios != null)
				{
					var errCode = Serialization<Response>.FromJson(response_Bios).ErrorCode;
					if (IsServiceRPCNotAavailable(errCode))
					{
						UpdateCancelLabel(errCode, "Productivity_GetIOControlStatus");
						return;
					}

					var payload_Bios = Serialization<Response>.FromJson(response_Bios).Payload;

					if (payload_Bios != null)
					{
						var ioControllerResponseObj = Newtonsoft.Json.JsonConvert.DeserializeObject<SelveZo.PayloadTypes.IOControlResponse>(payload_Bios);

						if (ioControllerResponseObj != null)
						{
							// The null-conditional Length makes both a null array and an empty
							// array produce "False".
							AddItemForVanNBaiying("Features.HardwareSettings.Advancedsettings.IOControl",
								ioControllerResponseObj.IOControlItems?.Length > 0 ? "True" : "False");

							if (ioControllerResponseObj.IOControlItems?.Length > 0)
							{
								foreach (var item in ioControllerResponseObj.IOControlItems)
								{
									// The item name is appended to the key. For example, an item
									// named A with value B becomes the key
									// "Features.HardwareSettings.Advancedsettings.IOControl.A"
									// with the value "B". Two items with the same name throw on
									// Add, and the catch below handles it.
									AddItemForVanNBaiying($"Features.HardwareSettings.Advancedsettings.IOControl.{item.ItemName}",
											item.ItemValue);
								}
								LogUtil.Logger.Info($"Has IOControl items: count = {ioControllerResponseObj.IOControlItems?.Length}");
							}
							else
								LogUtil.Logger.Info("No IOControl items");
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Productivity_GetIOControlStatus Exception: {ex.Message}");
			}
		}

		/// <summary>
		/// Reads the device info JSON and sets the static isThink, isSMode and isARM flags. Unlike
		/// the collectors, it has no catch, so a parse failure propagates to the caller. When the
		/// response is null, is an RPC error or has no payload, the flags keep their previous
		/// values.
		/// </summary>
		private static void GetDeviceInfoAndFilter()
		{
			var request_Device = new Request
			{
				Contract = "VantageService.DeviceInfo",
				Command = "Get-DeviceInfo",
				Payload = ""
			};

			var response_Device = _rpcClient.MakeRequest(request_Device.ToJson());

			LogUtil.Logger.Info($"Response for [{request_Device.Contract}]: [{request_Device.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_Device.Payload}response:{Environment.NewLine}{response_Device}{Environment.NewLine}");

			if (response_Device != null)
			{
				var errCode = Serialization<Response>.FromJson(response_Device).ErrorCode;
				if (IsServiceRPCNotAavailable(errCode))
				{
					UpdateCancelLabel(errCode, "GetDeviceInfoAndFilter");
					return;
				}

				var payload_Device = Serialization<Response>.FromJson(response_Device).Payload;

				if (payload_Device != null)
				{
					// The payload is expected to be a JSON object with optional "bios", "os" and
					// "cpu" objects. A missing section yields null through the "as JObject" casts
					// and the ?. chains instead of throwing.
					var devInfoJson = JObject.Parse(payload_Device);

					var biosInfo = devInfoJson["bios"] as JObject;

					string brand = biosInfo?["brand"]?.ToString();
					
					// This is an exact case-insensitive match, so "Think" matches but a longer
					// brand string that only starts with it does not. A missing brand compares as
					// null and gives false.
					isThink = (string.Compare(brand, "think", true) == 0);

					var osInfo = devInfoJson["os"] as JObject;

					// A missing os section or isSmode field counts as false.
					isSMode = osInfo?["isSmode"]?.Value<bool>() ?? false;

					var cpuInfo = devInfoJson["cpu"] as JObject;
					string isARMString = cpuInfo?["type"]?.ToString()?.ToUpper();
					// The CPU type must equal "ARM64" ignoring case. Any other type, or a missing
					// one, gives false.
					isARM = (string.Compare(isARMString, "ARM64", true) == 0);
					LogUtil.Logger.Info($"SMode: {isSMode}, ARMSystem: {isARM}");
				}
			}
		}
		#endregion productivity

		#region IdeaTab
		/// <summary>
		/// Counts the instances returned by the WMI query over Win32_Battery, giving 0 when none
		/// exist. WMI exceptions are not caught here.
		/// </summary>
		private static int GetBatteryCount()
		{
			int batteryCount = 0;
			using (ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * from Win32_Battery"))
			{
				foreach (ManagementObject mo in mos.Get())
				{
					batteryCount++;
				}
			}
			return batteryCount;
		}

		#endregion IdeaTab

		#region SmartEngine
		/// <summary>
		/// Adds the earphone voiceprint-cancelling state to _settingsDictionary only, not to
		/// _baiyingSettingsDic. It takes two chained requests: the ability check must return true
		/// before the status is asked for.
		/// </summary>
		private static void SmartEngineNoiseCancelling()
		{
			try
			{
				var request_GetNoiseCancelledAbility = new Request
				{
					Contract = "Vantage.SmartNoiseCancelledAddin",
					Command = "GetNoiseCancelledAbility",
					Payload = ""
				};

				var response_GetNoiseCancelledAbility = _rpcClient.MakeRequest(request_GetNoiseCancelledAbility.ToJson());

				LogUtil.Logger.Info($"Response for [{request_GetNoiseCancelledAbility.Contract}]: [{request_GetNoiseCancelledAbility.Command}]{Environment.NewLine}request:{Environment.NewLine}{request_GetNoiseCancelledAbility.Payload}response:{Environment.NewLine}{response_GetNoiseCancelledAbility}{Environment.NewLine}");

				if (response_GetNoiseCancelledAbility != null)
				{
					var errCode = Serialization<Response>.FromJson(response_GetNoiseCancelledAbility).ErrorCode;
					if (IsServiceRPCNotAavailable(errCode))
					{
						UpdateCancelLabel(errCode, "SmartEngineNoiseCancelling");
						return;
					}

					var payload_GetNoiseCancelledAbility = Serialization<Response>.FromJson(response_GetNoiseCancelledAbility).Payload;

					if (payload_GetNoiseCancelledAbility != null)
					{
						// bool.Parse accepts only "true" or "false" in any letter case. Any other
						// payload throws a FormatException, which the outer catch logs.
						var hasSupportMic = bool.Parse(payload_GetNoiseCancelledAbility);

						if (hasSupportMic)
						{
							var request_GetNoiseCancelledStatus = new Request
							{
								Contract = "Vantage.SmartNoiseCancelledAddin",
								Command = "GetNoiseCancelledStatus",
								Payload = ""
							};

							var response_GetNoiseCancelledStatus = _rpcClient.MakeRequest(request_GetNoiseCancelledStatus.ToJson());

							// Unlike the other requests in this file, this second response is not
							// logged.
							if (response_GetNoiseCancelledStatus != null)
							{
								errCode = Serialization<Response>.FromJson(response_GetNoiseCancelledStatus).ErrorCode;
								if (IsServiceRPCNotAavailable(errCode))
								{
									UpdateCancelLabel(errCode, "SmartEngineNoiseCancelling");
									return;
								}

								var payload_GetNoiseCancelledStatus = Serialization<Response>.FromJson(response_GetNoiseCancelledStatus).Payload;

								if (payload_GetNoiseCancelledStatus != null)
								{
									var supportVoiceManufacturerJson = JObject.Parse(payload_GetNoiseCancelledStatus);

									// A missing TwsMicVoiceIDUIStatus counts as 0, and then no key
									// is added at all.
									int voiceUIStatusCost = supportVoiceManufacturerJson["TwsMicVoiceIDUIStatus"] != null ? (int)supportVoiceManufacturerJson["TwsMicVoiceIDUIStatus"] : 0;
									if (voiceUIStatusCost != 0)
									{
										// A missing IsMicModeVoiceID counts as false. For example,
										// {"TwsMicVoiceIDUIStatus":1} alone produces "Off".
										bool isMicModeVoiceId = supportVoiceManufacturerJson["IsMicModeVoiceID"] != null && (bool)supportVoiceManufacturerJson["IsMicModeVoiceID"];

										// A second successful call within the same lifetime of
										// _settingsDictionary, without clearing it, throws on this
										// Add; the catch logs it.
										_settingsDictionary.Add("Features.HardwareSettings.Audio.EarphoneTWS.VoiceprintCancelling", isMicModeVoiceId ? "On" : "Off");
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"SmartEngineNoiseCancelling Exception: {ex.Message}");
			}
		}
		#endregion SmartEngine
	}
}
