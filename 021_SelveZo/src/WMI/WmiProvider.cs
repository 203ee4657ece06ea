/*
 * Implements IWmiProvider over System.Management. CallMethod invokes a method on one WMI object
 * and returns a single output property as a string, and QueryData runs a WQL query and returns one
 * property from each result. Both log their inputs and results, and exceptions from WMI propagate
 * to the caller.
 */
using Evritra.VantageService.Utilities;
using System.Collections.Generic;
using System.Management;

namespace SelveZo.WMI
{
    public class WmiProvider : IWmiProvider
    {
        public string CallMethod(string wmiNS, string className, string instanceName, string method, Dictionary<string, string> parameters, string propKey)
        {
            LogUtil.Logger.Info(string.Format("WMI call {0} | {1} | {2} | {3}", wmiNS, className, instanceName, method));
            string path = string.Empty;
            // An empty instance name addresses the class itself; otherwise the path keys on
            // InstanceName, so class Cls with instance X gives Cls.InstanceName='X'.
            if (string.IsNullOrEmpty(instanceName))
            {
                path = className ?? string.Empty;
            }
            else
            {
                path = className + ".InstanceName='" + instanceName + "'";
            }

            var obj = new ManagementObject(wmiNS, path, null);
            ManagementBaseObject ib = null;
            // Input parameters are fetched only when there is something to set; otherwise
            // InvokeMethod gets null.
            if (parameters != null && parameters.Count > 0)
            {
                ib = obj.GetMethodParameters(method);
                foreach (var item in parameters)
                {
                    LogUtil.Logger.Info("WMI method param: " + item.Key + " = " + item.Value);
                    ib[item.Key] = item.Value;
                }
            }

            var ob = obj.InvokeMethod(method, ib, null);

            var retVal = string.Empty;
            if (ob != null)
            {
                // Yields empty when the call returns no object and null when the property is null,
                // so callers parsing the result must expect both.
                retVal = ob.GetPropertyValue(propKey)?.ToString();
            }

            LogUtil.Logger.Info("WMI CallMethod result: " + retVal);
            return retVal;
        }

        public List<string> QueryData(string wmiNS, string query, string poropty)
        {
            var retStrSets = new List<string>();
            LogUtil.Logger.Info(string.Format("WMI QueryData {0} | {1} | {2}", wmiNS, query, poropty));
            var searcher = new ManagementObjectSearcher(wmiNS, query);
            foreach (ManagementObject obj in searcher.Get())
            {
                var retStr = obj[poropty]?.ToString();
                LogUtil.Logger.Info("WMI QueryData result: " + retStr);
                // Null and empty values are dropped, so list positions need not match result
                // objects.
                if (!string.IsNullOrEmpty(retStr))
                {
                    retStrSets.Add(retStr);
                }
            }

            return retStrSets;
        }
    }
}
