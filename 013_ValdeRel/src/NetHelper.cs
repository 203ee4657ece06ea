/*
 * Checks whether a fixed host answers a ping and publishes the result, together with the active
 * network interface types, as a NetStatusNotifyEvent. AddressChangedCallback has the shape of a
 * network-change handler and runs the check only while a process with one of two given names
 * exists. NewMethod pings with retries, falls back to RePing when Send throws, then collects
 * interface types and fires the event. When the host is unreachable, the check blocks its thread
 * for several seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace ValdeRel
{
    public class NetHelper
    {
        private static bool IsNetWorkAvailability = false;
        /// <summary>
        /// Lists each distinct type of interface that is up and not loopback, joined with commas in
        /// discovery order. For example, two Ethernet adapters and one Wi-Fi adapter give
        /// "Ethernet,Wireless80211"; no matching interface gives "".
        /// </summary>
        internal static string NetworkInterfaceType()
        {
            
            List<string> networkTypelist = new List<string>();

            //find all netwrok types
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().Where(x => (x.OperationalStatus == OperationalStatus.Up) && (x.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)).ToList())
            {
                if (networkTypelist.FindIndex(x => x == n.NetworkInterfaceType.ToString()) == -1)//not exist
                {
                    networkTypelist.Add(n.NetworkInterfaceType.ToString());
                }

            }

            string networkTypeStr = string.Join(",", networkTypelist);

            return networkTypeStr;
        }

        internal static void AddressChangedCallback(object sender, EventArgs e)
        {
            // The probe runs only if at least one process with either name exists; otherwise no
            // ping is sent and no event fires.
            if (Process.GetProcessesByName("ElbeVo").Length > 0 ||
                    Process.GetProcessesByName("electron").Length > 0)
                {
                    NewMethod();
                }
        }

        internal static void NewMethod()
        {
            // The host probed, with a 1000 ms timeout on every attempt.
            string interfaceType = "www.baidu.com";

            using (Ping ping = new Ping())
            {
                string status = "0";
                try
                {
                    var pingReply = ping.Send(interfaceType, 1000);
                    if (pingReply.Status == IPStatus.Success)
                    {
                        status = "1";
                    }
                    else
                    {
                        // After a failed reply, the method waits 1 s and then makes up to three
                        // more attempts, each after 1 s, stopping at the first success. If every
                        // reply times out, the total is about 1 + 1 + 3 × (1 + 1) = 8 s.
                        Thread.Sleep(1000);
                        for (int i = 0; status == "0" && i < 3; i++)
                        {
                            Thread.Sleep(1000);
                            var pingReply1 = ping.Send(interfaceType, 1000);
                            if (pingReply1.Status == IPStatus.Success)
                            {
                                status = "1";
                            }
                        }
                    }
                }
                catch (Exception exec)
                {
                    // If Send throws, the same schedule is followed through RePing, which swallows
                    // its own exceptions and returns "0" or "1".
                    Thread.Sleep(1000);
                    for (int i = 0; status == "0" && i < 3; i++)
                    {
                        Thread.Sleep(1000);
                        status = RePing();
                    }
                }


                string networkTypeName = NetworkInterfaceType();
                try
                {
                    // Console.Clear throws when there is no console or the output is redirected,
                    // so that failure is ignored.
                    Console.Clear();
                    Thread.Sleep(100);
                }
                catch (Exception exec)
                {


                }

                // The payload is the JSON of a (bool reachable, string interface types) tuple. A
                // nonzero return from FireCustomEvent is treated as failure and logged.
                int returnCode = EventHelper.FireCustomEvent(new Event
                {
                    Name = "NetStatusNotifyEvent",
                    EventArgs = new
                    Tuple<bool, string>(status == "1" ? true : false, networkTypeName).ToJson()
                });

                if (returnCode != 0)
                {
                    LogUtil.Logger.Error($"Failed to fire NetStatusNotifyEvent. ErrCode: {returnCode}");
                }

            }
        }

        /// <summary>
        /// Makes one attempt with a 1000 ms timeout and returns "1" on success. Any exception, such
        /// as an unresolvable host name, gives "0".
        /// </summary>
        internal static string RePing()
        {
            string interfaceType = "www.baidu.com";
            string status = "0";
            using (Ping ping = new Ping())
            {
                try
                {
                    var pingReply = ping.Send(interfaceType, 1000);
                    if (pingReply.Status == IPStatus.Success)
                    {
                        status = "1";
                    }
                }
                catch (Exception exec)
                {

                }

            }
            return status;


        }

    }
}
