using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace VelleDex.Config
{
    /// <summary>
    /// The apps machine fix watches and the devices each uses (Camera, Mic, Speaker): the given list JSON, or the
    /// addin's own list (resource AppListJson) when none is given.
    /// </summary>
    public class AppDeviceManager
    {
        public List<AppDeviceInfo> _appDeviceList;

        public AppDeviceManager(string appListJson)
        {
            _appDeviceList = JsonConvert.DeserializeObject<List<AppDeviceInfo>>(appListJson ?? Properties.Resources.AppListJson) ?? new List<AppDeviceInfo>();
        }

        public List<string> GetAllExeNames() => _appDeviceList.Where(a => !string.IsNullOrEmpty(a.Exe_name)).Select(a => a.Exe_name).ToList();

        public List<string> GetAllAppNames() => _appDeviceList.Where(a => !string.IsNullOrEmpty(a.App)).Select(a => a.App).Distinct().ToList();

        /// <summary>
        /// The devices of the app with this exe name (any case), or null when the app is not in the list.
        /// </summary>
        public List<string> GetRelatedDevicesByApp(string exeName) =>
            _appDeviceList.FirstOrDefault(a => string.Equals(a.Exe_name, exeName, System.StringComparison.OrdinalIgnoreCase))?.Relatedevice;
    }
}
