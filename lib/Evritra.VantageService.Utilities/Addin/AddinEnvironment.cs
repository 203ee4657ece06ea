using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// What an addin learns of its environment: its cloud settings (name/value pairs), null until Setup ran.
    /// The settings of addin Name ship beside its dll (Name.dll) as Name.CloudSettings.json, a JSON object of
    /// strings; Setup finds them through the loaded addin assembly.
    /// </summary>
    public static class AddinEnvironment
    {
        public static IDictionary<string, string> CloudSettings { get; private set; }

        public static void Setup(string addinName)
        {
            var addin = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == addinName);
            // CodeBase is where the dll was loaded from, also when the runtime shadow-copies it elsewhere.
            var file = addin == null ? null : Path.Combine(Path.GetDirectoryName(new Uri(addin.CodeBase).LocalPath), addinName + ".CloudSettings.json");
            try
            {
                CloudSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                Logger.Warn($"no cloud settings for {addinName} ({file}): {e.Message}");
            }
        }
    }
}
