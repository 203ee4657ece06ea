using System.Collections.Generic;

namespace SelveZo.WMI
{
    /// <summary>
    /// Calls a WMI method and runs a WMI query; the agent reaches the BIOS only through this.
    /// </summary>
    public interface IWmiProvider
    {
        /// <summary>
        /// Calls <paramref name="method"/> on the instance (or, with no instance name, the class) and returns the out
        /// parameter <paramref name="propKey"/> as text.
        /// </summary>
        string CallMethod(string wmiNS, string className, string instanceName, string method, Dictionary<string, string> parameters, string propKey);

        /// <summary>
        /// The non-empty values of one property over the instances the query selects.
        /// </summary>
        List<string> QueryData(string wmiNS, string query, string poropty);
    }
}
