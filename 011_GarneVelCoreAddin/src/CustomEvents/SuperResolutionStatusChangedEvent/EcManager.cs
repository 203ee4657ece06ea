/*
 * Wraps WMI in root\wmi for the super-resolution firmware feature: methods invoked on instances of
 * the SR data class, and a watcher on the SR event class. StartEcMonitor, StopEcMonitor and
 * GetStatus all go through WmiQuery, passing a datatype code and reading back one integer output
 * parameter. Start and stop count only 1 as success. StartEvent and StopEvent manage one static
 * ManagementEventWatcher shared by every caller. Failures are logged, not thrown, so callers learn
 * of them only from the returned values.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    public class EcManager
    {
        private const string WmiNamespace = @"root\wmi";

        private const string WmiClass = "EVRITRA_SR_DATA";

        private const string WmiEvent = "EVRITRA_SR_EVENT";

        private const string WmiGetDataValue = "GetDataValue";

        private const string WmiStartEcMonitor = "StartECMonitor";

        private const string WmiStopEcMonitor = "StopECMonitor";

        private static ManagementEventWatcher _eventWatcher = null;

        /// <summary>
        /// Returns true only when the "ret" output is 1. Any other value is logged and gives false,
        /// including the -255 left when no instance answered or the query threw.
        /// </summary>
        public static bool StartEcMonitor()
        {
            var int1 = WmiQuery(new Dictionary<string, int>()
            {
                {"datatype", 2},
                {"value", 0},
            }, WmiStartEcMonitor, "ret", WmiStartEcMonitor).Item2;
            if (int1 == 1)
            {
                return true;
            }

            LogUtil.Logger.Warn($"SR:StartECMonitor result {int1} represents failure");
            return false;
        }

        public static void StartEvent(EventArrivedEventHandler eventHandler)
        {
            try
            {
                // The handler is attached only when the watcher is first created. While a watcher
                // exists, a later call just starts it again and ignores its handler argument.
                if (_eventWatcher == null)
                {
                    var scope = new ManagementScope(@"\\localhost\root\WMI", null);
                    scope.Connect();

                    _eventWatcher = new ManagementEventWatcher(scope, new EventQuery("Select * From EVRITRA_SR_EVENT"));
                    _eventWatcher.EventArrived += eventHandler;
                }

                // Runs on every call, including the first, so creating and starting happen
                // together.
                _eventWatcher.Start();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SR:StartEvent Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Same path as StartEcMonitor but with datatype 3 and the stop method. Only a "ret" of 1
        /// counts as success.
        /// </summary>
        public static bool StopEcMonitor()
        {
            var int1 = WmiQuery(new Dictionary<string, int>()
            {
                {"datatype", 3},
                {"value", 0},
            }, WmiStopEcMonitor, "ret", WmiStopEcMonitor).Item2;
            if (int1 == 1)
            {
                return true;
            }
            LogUtil.Logger.Warn($"SR:StopECMonitor result {int1} represents failure");
            return false;
        }

        public static void StopEvent()
        {
            try
            {
                _eventWatcher?.Stop();
                _eventWatcher?.Dispose();
                // Nulling the watcher makes the next StartEvent build a fresh one and attach its
                // handler again.
                _eventWatcher = null;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SR:StopEvent Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the "Data" output of GetDataValue for datatype 4. A value of 1 is logged as ready
        /// and anything else as not ready, but the raw integer is returned either way, including
        /// -255 when the query failed.
        /// </summary>
        public static int GetStatus()
        {
            var int1 = WmiQuery(new Dictionary<string, int>()
            {
                {"datatype", 4},
            }, WmiGetDataValue, "Data", "GetStatus").Item2;
            LogUtil.Logger.Info($"SR:GetStatus result: BIOS&EC is " + (int1 == 1 ? string.Empty : "NOT ") + "ready");
            return int1;
        }

        /// <summary>
        /// Wmi query
        /// </summary>
        /// <param name="keyValuePairs">Wmi exec method parames in</param>
        /// <param name="method">Wmi method name</param>
        /// <param name="outParam">Wmi out params</param>
        /// <param name="refer">Print name</param>
        /// <returns>Tuple<bool:Exec result,int:outParam value>Default outParam = -255 method failed</returns>
        private static Tuple<bool, int> WmiQuery(Dictionary<string, int> keyValuePairs, string method, string outParam = "ret", string refer = "")
        {
            // The method is invoked on every instance the searcher returns, so if there are
            // several, the last non-null output decides outParamValue. Item1 only says that
            // enumeration finished without an exception. With zero instances it is true while
            // Item2 stays -255.
            var result = false;
            var outParamValue = -255;
            
            // Empty names are rejected before any WMI call: -500 for a missing method, -501 for a
            // missing output parameter.
            if (string.IsNullOrEmpty(method))
            {
                return Tuple.Create(false, -500);
            }

            if (string.IsNullOrEmpty(outParam))
            {
                return Tuple.Create(false, -501);
            }
            
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(WmiNamespace, "SELECT * FROM EVRITRA_SR_DATA"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var input = obj.GetMethodParameters(method);
                        
                        if (keyValuePairs != null)
                        {
                            foreach (var pair in keyValuePairs)
                            {
                                // Each dictionary key must name an input parameter of the invoked
                                // method. Keys not in the dictionary keep whatever default
                                // GetMethodParameters supplied.
                                input[pair.Key] = pair.Value;
                            }
                        }

                        var output = obj.InvokeMethod(method, input, null);
                        
                        if (output != null)
                        {
                            LogUtil.Logger.Info($"SR:WmiQuery {refer} result {output[outParam]}");
                            // Convert.ToInt32 turns a null output value into 0, which callers then
                            // read as neither success nor the -255 default.
                            outParamValue = Convert.ToInt32(output[outParam]);
                        }
                    }
                    
                    result = true;
                }
            }
            catch (ManagementException ex)
            {
                // On an exception, Item1 stays false and Item2 keeps whatever value the last
                // successful instance set, or -255.
                LogUtil.Logger.Error($"SR:WmiQuery {refer} result {outParamValue} management error {ex.Message}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SR:WmiQuery {refer} result {outParamValue} exception：{ex.Message}");
            }

            return Tuple.Create(result, outParamValue);
        }

        public EcManager()
        {
        }
    }
}
