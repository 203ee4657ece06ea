/*
 * Reads BIOS values through WMI in root\WMI. GetCapability reads the Capability property of the
 * capability-data instance whose IDs equals the id. GetFeatureValue calls the GetFeatureValue
 * method on EVRITRA_OTHER_METHOD instances. True means the answer is settled (a value, or a known
 * absence with null); false means the query failed or found nothing. A missing class is remembered
 * in static flags, and later calls then return true with null without querying.
 */
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Management;

namespace GarneVel.ConfigService.WMITag
{
    public class EvritraBiosWmiInterface
    {
        private const string RootWmi = @"ROOT\WMI";
        /// <summary>
        /// Static and unsynchronized, and never reset, so one InvalidClass error disables that
        /// lookup for the rest of the process.
        /// </summary>
        static private bool _methodNotExist;
        static private bool _capabilityNotExist;

        static public bool GetCapability(uint id, out uint? value)
        {
            value = null;
            // Class already known to be absent: report a settled null without touching WMI.
            if (_capabilityNotExist)
                return true;

            try
            {
                ManagementScope scope = new ManagementScope(RootWmi);
                scope.Connect();
                ObjectQuery query =
                    new ObjectQuery($"SELECT * FROM EVRITRA_CAPABILITY_DATA_00 WHERE IDs= {id}");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    // The first matching instance decides the result; if no instance matches,
                    // control falls through to false.
                    foreach (var managementBaseObject in searcher.Get())
                    {
                        // The as-cast gives null when the property is null or is not a uint.
                        value = managementBaseObject["Capability"] as uint?;
                        return true;
                    }
                }

            }
            catch (ManagementException ex)
            {
                LogUtil.Logger.Warn(ex.Message);
                // The WMI class does not exist on this machine: remember it and report a settled
                // null.
                if (ex.ErrorCode == ManagementStatus.InvalidClass)
                {
                    _capabilityNotExist = true;
                    return true;
                }

                // Treated as settled too, but not cached, so later calls query again. Other
                // ManagementException codes fall through to false.
                if (ex.ErrorCode == ManagementStatus.InvalidObject)
                    return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        static public bool GetFeatureValue(uint id, out uint? value)
        {
            value = null;
            if (_methodNotExist)
                return true;

            try
            {
                ManagementScope scope = new ManagementScope(RootWmi);
                scope.Connect();
                ObjectQuery query =
                    new ObjectQuery($"SELECT * FROM EVRITRA_OTHER_METHOD");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (var managementBaseObject in searcher.Get())
                    {
                        var managementObject = managementBaseObject as ManagementObject;
                        // Instances that are not ManagementObject are skipped, since only
                        // ManagementObject can invoke a method.
                        if (managementObject != null)
                        {
                            ManagementBaseObject inParams = managementObject.GetMethodParameters("GetFeatureValue");
                            inParams["IDs"] = id;
                            var outParams = managementObject.InvokeMethod("GetFeatureValue", inParams, null);
                            // Null out-parameters move on to the next instance rather than ending
                            // the call.
                            if (outParams != null)
                            {
                                value = outParams["value"] as uint?;
                                return true;
                            }
                        }
                    }
                }

            }
            catch (ManagementException ex)
            {
                LogUtil.Logger.Warn(ex.Message);
                if (ex.ErrorCode == ManagementStatus.InvalidClass)
                {
                    _methodNotExist = true;
                    return true;
                }

                if (ex.ErrorCode == ManagementStatus.InvalidObject)
                    return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }
    }
}
