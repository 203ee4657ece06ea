/*
 * Builds JSON payloads for metric events, wrapping one or more event entries with app, device and
 * user info. CreateMetricsEvent turns one event's data into a dictionary, rewrites its host and
 * path from a URL and adds the session ID. CreateMergedMetricsEvent packs several events as given,
 * under the first event's app ID. The user ID comes from an RPC-backed setting store on first use.
 * If the store has none, a new GUID is created and written back, and the ID is then cached in a
 * static field for later calls.
 */
using Features.Metrics.Models;
using GarneVel;
using GarneVel.RpcCommon.Contract.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Features.Metrics.Models;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Metrics.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Json;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.Features.Metrics.Helper
{
    public sealed class MetricPacker
    {
        /// <summary>
        /// Cached user ID, where null means not loaded yet. Once set, even to a freshly generated
        /// GUID, it is reused for the rest of the process.
        /// </summary>
        private static string _uid = null;

        /// <summary>
        /// Round-trips the object through JSON, so its public properties become keys. With V as
        /// object, nested values come back as Newtonsoft JSON tokens rather than their original
        /// types. A null input gives null.
        /// </summary>
        internal static IDictionary<T, V> ToDictionary<T, V>(object obj)
        {
            if (obj == null) return null;

            return JsonConvert.DeserializeObject<Dictionary<T, V>>(SerializeUtil.ToJson(obj));
        }

        internal static string CreateMetricsEvent(MetricEvent metricEvent)
        {
            Dictionary<string, object> eventData;

            // A missing name or missing data yields no payload at all.
            if (String.IsNullOrEmpty(metricEvent?.EventName) || metricEvent?.EventData == null) return null;

            // A dictionary is used as is, so the writes below change the caller's own dictionary.
            // Any other type is copied through the JSON round trip.
            if (metricEvent.EventData is Dictionary<string, object>)
                eventData = (Dictionary<string, object>)metricEvent.EventData;
            else
                eventData = (Dictionary<string, object>)ToDictionary<string, object>(metricEvent.EventData);

            if (eventData == null) return null;

            try
            {
                string hostUrl;
                // A non-empty UriPath in the data takes priority over the last launch URL. A null
                // UriPath value throws on ToString and lands in the catch below, leaving Host
                // unset.
                if (eventData.ContainsKey("UriPath") && !String.IsNullOrEmpty(eventData["UriPath"].ToString()))
                    hostUrl = eventData["UriPath"].ToString();
                else
                    hostUrl = Utils.LastLaunchUrl;

                if (!String.IsNullOrEmpty(hostUrl))
                {
                    // For a URL with authority host:8080 and path /a/b?q=1, Host becomes
                    // "host:8080" and UriPath becomes "/a/b", dropping the query. A relative path
                    // makes the Uri constructor throw, and the original UriPath is kept.
                    Uri u = new Uri(hostUrl);
                    eventData["Host"] = u.Authority;
                    eventData["UriPath"] = u.AbsolutePath;
                }
                else
                {
                    LogUtil.Logger.Warn("hostUrl is null");
                }
            }
            catch (Exception e)
            {
                // URL problems are only logged, and the event is still packed.
                LogUtil.Logger.Warn(e.Message);
            }

            // This is added after the URL handling, so the session ID is present even when that
            // step fails.
            eventData["AppSessionID"] = MetricsDeliveryService.Instance.AppSessionId;
            var ludpEvent = new LudpEvent();
            ludpEvent.SDKVersion = "1.0.0.0";
            ludpEvent.AInfo = GetAppInfo(metricEvent.AppID);
            ludpEvent.DInfo = GetDeviceInfo();
            ludpEvent.UInfo = GetUserInfo();
            // The entry is a single event with Count and Priority 1, stamped with the packing time
            // rather than the time the event occurred.
            ludpEvent.Events = new EventData[]
            {
                new EventData()
                {
                    EventName = metricEvent.EventName,
                    Count = 1,
                    Priority = 1,
                    OccuranceDate = Utils.FormatLudpDateTime(DateTimeOffset.Now),
                    Data= eventData
                }
            };

            string json = ludpEvent.ToJson();

            return json;

        }

        internal static string CreateMergedMetricsEvent(MetricEvent[] payloadArray)
        {
            try
            {
                // A null or empty array gives null, which also protects the payloadArray[0] access
                // below.
                if (payloadArray == null || payloadArray.Length == 0)
                {
                    return null;
                }

                // Select is deferred, so this lambda runs only when Events is enumerated, not at
                // this line. Data is passed as is, without the URL rewrite or session ID that
                // CreateMetricsEvent adds.
                var eventDataList = payloadArray.Select(metricEvent =>
                {
                    // Enforced events are logged as unsupported but are still packed like the
                    // others.
                    if (metricEvent.IsEnforced)
                        LogUtil.Logger.Error("CreateMergedMetricsEvent do not support full package event : " + metricEvent.ToIntentedJson());

                    return new EventData
                    {
                        EventName = metricEvent.EventName,
                        Count = 1,
                        Priority = 1,
                        OccuranceDate = Utils.FormatLudpDateTime(DateTimeOffset.Now),
                        Data = metricEvent.EventData
                    };
                });

                var ludpEvent = new LudpEvent
                {
                    SDKVersion = "1.0.0.0",
                    AInfo = GetAppInfo(payloadArray[0].AppID),
                    DInfo = GetDeviceInfo(),
                    UInfo = GetUserInfo(),
                    Events = eventDataList
                };

                string json = ludpEvent.ToJson();

                return json;

            }
            catch (Exception ex)
            {
                // Any failure is logged at info level, and the method returns null.
                LogUtil.Logger.Info(ex.Message);
            }
            return null;
        }

        internal static string GetAppXVersion()
        {
            var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (assemblyVersion != null)
            {
                return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
            }

            return "0.0.0.0";
        }

        internal static String GetVersionString()
        {
            string appVersion = GetAppXVersion();
            // For example, "Web:0; Bridge:0; Shell:10.2.3".
            return "Web:0; Bridge:0; Shell:" + appVersion;
        }

        internal static AppInfo GetAppInfo(string appId = null)
        {
            // A null or empty appId gets the "<APP_ID>" placeholder. Channel stays null until
            // ChannelId is assigned.
            return new AppInfo
            {
                AppVersion = GetVersionString(),
                AppID = String.IsNullOrEmpty(appId) ? "<APP_ID>" : appId,
                AppName = "baiying",
                Channel = ChannelId
            };
        }

        internal static string ChannelId { get; set; }

        internal static UserInfo GetUserInfo()
        {
            // The store is read only once. A read failure returns an empty string, which leads to
            // a new GUID being generated and written back. If that write fails, it is only logged,
            // and the GUID is still cached here.
            if (_uid == null)
            {
                _uid = GetUidFromAddinSetting();
                if (String.IsNullOrEmpty(_uid))
                {
                    _uid = Guid.NewGuid().ToString();
                    SetUidToAddinSetting(_uid);
                }
            }

            return new UserInfo()
            {
                UserID = _uid,
                DravaVel = String.Empty
            };
        }

        internal static DeviceInfo GetDeviceInfo()
        {
            // Each string field falls back to "unknown" when the device source gives null.
            // TransmissionDate is set at packing time.
            var deviceInfo = new DeviceInfo
            {
                OperatingSystem = Device.Os.OsName ?? "unknown",
                OSVersion = Device.Os.OsFullVersion ?? "unknown",
                Language = Device.Os.CurrentLocale ?? "unknown",
                Geography = Device.Os.CurrentGeo ?? "unknown",

                Brand = Device.Smbios.Brand.ToString() ?? "unknown",
                SubBrand = Device.Smbios.SubBrand ?? "unknown",
                Family = Device.Smbios.Family ?? "unknown",
                MTM = Device.Smbios.Mtm ?? "unknown",
                DeviceID = Device.Smbios.EvritraDeviceId ?? "unknown",

                TransmissionDate = Utils.FormatLudpDateTime(DateTimeOffset.Now),
            };

            return deviceInfo;
        }

        public static string GetUidFromAddinSetting()
        {
            // Asks the AddinSetting module to read the "Uid" key of the Shell component.
            var requestSetting = new RequestSetting<string, string, string>(
                "GarneVel.AddinSetting",
                "ReadSetting",
                "{\"Key\":\"Uid\",\"Component\":\"Shell\",\"UserName\":\"Uid\"}");
            var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

            try
            {
                var rsp = rpcClient.MakeRequest(SerializeUtil.ToJson(requestSetting), null, null);
                // The payload must be a JSON object, or Parse throws and the catch returns an
                // empty string. A missing "Value" returns an empty string directly. A JSON null
                // value falls through to the empty return at the end.
                var valueObj = JsonObject.Parse(Response.FromJson(rsp).Payload);
                if (valueObj != null && valueObj.ContainsKey("Value"))
                {
                    var value = valueObj["Value"];
                    if (value != null && value.ValueType != JsonValueType.Null)
                    {
                        // A string value is read without quotes; other types use their JSON text.
                        return value.ValueType == JsonValueType.String ? value.GetString() : value.ToString();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Read UUid error: " + ex.Message);
            }
            return string.Empty;
        }

        public static void SetUidToAddinSetting(string uid)
        {
            // The uid is inserted into the JSON text without escaping, so it must not contain
            // quotes or backslashes. The GUID string from GetUserInfo meets this.
            var requestSetting = new RequestSetting<string, string, string>(
                "GarneVel.AddinSetting",
                "WriteSetting",
                "{\"Key\":\"Uid\",\"Component\":\"Shell\",\"UserName\":\"Uid\",\"Value\":\"" + uid + "\"}");
            var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

            try
            {
                var rsp = rpcClient.MakeRequest(SerializeUtil.ToJson(requestSetting), null, null);
                // Only an ErrorDesc of "Succeed" is logged. Any other response passes silently.
                if (Response.FromJson(rsp).ErrorDesc == "Succeed")
                {
                    LogUtil.Logger.Info("Write Uid to local succeed");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Write Uid warning: " + ex.Message);
            }
        }
    }
}
