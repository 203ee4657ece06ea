/*
 * Reacts to host events forwarded by the add-in entry, and leaves most event kinds unhandled.
 * Custom events either check whether the uninstall registry entries are gone or close a login.
 * Network changes on two listed machine families upload a telemetry event naming the active
 * adapter type one second after the connection state flips to connected; the static
 * previousIsConnected carries the last seen state between calls so repeated states are ignored.
 * Registry changes are always re-published as a custom event carrying the serialized arguments,
 * and changes under one constant key path are also handed to a setup handler.
 */
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.LogUtil;
using System.Collections.Generic;
using System;
using Microsoft.Win32;
using System.Runtime;
using ValdeRel.ContractHandlers;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using System.Text;
using ValdeRel.FuncLogic;
using Evritra.VantageService.Utilities.Addin;
using ValdeRel.Models.Consts;
namespace ValdeRel.Entry.Dispatcher
{
    public static class EventDispatcher
    {
        public static void OnCustomEvents(Event @event)
        {
            // 处理 Custom 事件，如果插件没有注册处理方法，就忽略
            Logger.Info("Baiyingaddin receive customEvent:  " + @event.Name);
            // Names are compared exactly and case-sensitively; any other custom event is only
            // logged.
            if (@event.Name == "System.Win32AppDeploymentEvent")
            {
                Win32AppDeploymentEventHandler();
            }
            else if (@event.Name == "OnShellPreExitEvent")
            {
                // 当退出Vantage Client的时候,如果退出了，还在登录中，则直接关闭
                DravaVelHandler.CloseLogin(null, null);
            }
        }
        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
        }

        public static void OnWlanEventHandle(WlanEventArgs eventArgs)
        {
            Logger.Info($"OnWlanEventHandle deviced {(eventArgs)}");
        }
        /// <summary>
        /// Null until the first network event from a listed model, so that first event always
        /// passes the duplicate check below.
        /// </summary>
        private static bool? previousIsConnected = null;
        public static void OnNetworkChangeHandle(NetworkChangeEventArgs eventArgs)
        {
            // The SMBIOS family string decides whether this machine is handled at all; an empty or
            // blank family stops here.
            var model = Device.Smbios.Family;
            if (string.IsNullOrWhiteSpace(model))
            {
                Logger.Warn($"{model} IsNullOrWhiteSpace ");
                return;
            }
            // Lowercasing and removing spaces on both sides makes "ThinkPad P15v Gen 3" and
            // "ThinkPad P15v Gen3" both become "thinkpadp15vgen3", and the Contains test below
            // also accepts any longer family string holding that text.
            model = model.ToLower().Replace(" ", "");
            List<string> pcList = new List<string>();
            pcList.Add("ThinkPad P15v Gen3");
            pcList.Add("ThinkPad E14 Gen4");
            var isContained = false;
            // The loop does not break, but a single match is enough to set the flag.
            foreach (var pc in pcList)
            {
                var keyStr = pc.ToLower().Replace(" ", "");
                if (model.Contains(keyStr))
                {
                    isContained = true;
                }
            }
            if (!isContained)
            {
                Logger.Info($"{model} not contained in  pcList");
                return;
            }
            // Only state flips get through: events reporting true, true, false, true act on the
            // first, third and fourth, and the second is dropped.
            if (previousIsConnected != null)
            {
                if (previousIsConnected == eventArgs.IsConnected)
                {
                    return;
                }
            }
            // A disconnect is recorded so the next connect counts as a flip, but it uploads
            // nothing.
            previousIsConnected = eventArgs.IsConnected;
            if (previousIsConnected == true)
            {
                var value = JsonConvert.SerializeObject(eventArgs);
                Logger.Info($"OnNetworkChange changed, value is {value}");
                // A due time of 1000 ms with an infinite period makes the timer fire once, on a
                // thread-pool thread, one second after the connect event.
                Timer timer = new Timer(WlanNotificationEventUpload, null, 1000, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Adapts the TimerCallback signature to the parameterless upload; the state argument is
        /// always null and unused.
        /// </summary>
        private static void WlanNotificationEventUpload(object state )
        {
            WlanNotificationEventUpload();
        }

        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            // 处理注册表变化事件
            var value = JsonConvert.SerializeObject(eventArgs);
            Logger.Info($"OnRegistryChange:Register keys changed, value is {value}");
            // Every registry change is re-published whatever its key, before the key-specific
            // handling below.
            var customEvent = new Event
            {
                Name = "CustomRegistryChangeEvent",
                EventArgs = value
            };
            EventHelper.FireCustomEvent(customEvent); // 抛事件出去

            // An exact, case-sensitive comparison with a constant path; any other key is only
            // re-published.
            if (eventArgs.KeyPath== OllamaConsts._ollamaRegistyUserSubPathUpper)
            {
                OllamaSetupDeepSeek.RegistrChange(eventArgs);

            }

        }

        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {

        }

        public static void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
        }

        public static void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
        }

        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
        }

        public static void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }

        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
        }

        private static string toUtf8(string str)
        {
            Encoding encoding = Encoding.GetEncoding("UTF-8");
            Encoding @default = Encoding.GetEncoding("GB2312");

            byte[] bytes = @default.GetBytes(str);
            bytes = Encoding.Convert(@default, encoding, bytes);
             
            return encoding.GetString(bytes);
        }
        private async static void WlanNotificationEventUpload()
        {
            Logger.Info($"WlanNotificationEventUpload execute");
            // When no interface reports being available, only a log line is written and nothing is
            // uploaded.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                BuringData buringData = new BuringData();
                Dictionary<string, object> dict = new Dictionary<string, object>();
                string networkType = "Unknown";
                NetworkInterface[] nIs = NetworkInterface.GetAllNetworkInterfaces();
                // Adapters that are not Up are skipped; the result stays "Unknown" when no up
                // adapter is wireless or Ethernet.
                foreach (NetworkInterface ni in nIs)
                {
                    if (ni.OperationalStatus != OperationalStatus.Up)
                    {
                        //  如果网卡未开启
                        continue;
                    }
                    // A wireless adapter overwrites an earlier "Ethernet", so an up wireless
                    // adapter wins in either order: Ethernet then Wi-Fi and Wi-Fi then Ethernet
                    // both give "Wireless80211".
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        networkType = "Wireless80211";
                    }
                    // An up Ethernet adapter gives "Ethernet" unless a wireless one was seen first.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        if (networkType == "Wireless80211")
                        {
                            networkType = "Wireless80211";
                        } else
                        {
                            networkType = "Ethernet";
                        }
                       
                    }
                }
                Logger.Info("WlanNotificationEventUpload:" + networkType);
                if (!string.IsNullOrEmpty(networkType))
                {
                    dict.Add("networkType", networkType);
                    // The payload holds a single networkType entry; the upload is awaited, so this
                    // method's caller does not wait for it to finish.
                    await buringData.BaiyingTrackEventAsync("NetworkChange", "网络切换", string.Empty, dict);
                }
            }
            else
            {
                Logger.Info($"WlanNotificationEventUpload: no network connected");
            }
            
        }

        public static async void Win32AppDeploymentEventHandler()
        {
            // Any exception, such as a registry access failure, is logged by message only and not
            // rethrown.
            try
            {
                Logger.Info("Win32AppDeploymentEventHandler Register keys changed.");
                RegistryKey appKey = null;
                // Each name is probed in list order under the 32-bit Uninstall view of HKLM, and
                // the first key found stops the loop, so appKey stays null only when none of the
                // keys exist.
                foreach (var keyStr in Names.AppKeysList)
                {
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + keyStr);
                    if (appKey != null)
                    {
                        Logger.Info("Baiying is still exist,key str is " + keyStr);
                        break;
                    }
                }
                Logger.Info(String.Format("Win32AppDeploymentEventHandler appKey= {0}", appKey));
                // No remaining uninstall entry is taken to mean the application was removed, and
                // an unload event is fired; its return code is logged and not otherwise checked.
                if (appKey == null)
                {
                    // 卸载的时候会因为进程没有结束，导致无法删除文件夹
                    int sendEventRet = EventHelper.FireCustomEvent(new Event { Name = "UnloadBaiyingEvent" });
                    Logger.Info(String.Format("Win32AppDeploymentEventHandler Baiying is not exist, UnloadBaiyingEvent occurred and the errcode is {0}", sendEventRet));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred,the msg is " + ex.Message);
            }
        }
    }
}
