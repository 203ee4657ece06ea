using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RenveVel.Services
{
    public interface IStringResourceAgent
    {
        string GetString(string key);
    }

    /// <summary>
    /// The texts shown for levels and reasons, from the addin's string table (Strings.json, embedded); the key itself
    /// where the table has none.
    /// </summary>
    public class PluginStringResourceAgent : IStringResourceAgent
    {
        private static readonly Dictionary<string, string> Strings = Load();

        public string GetString(string key) => key != null && Strings.TryGetValue(key, out var text) ? text : key;

        private static Dictionary<string, string> Load()
        {
            using (var stream = typeof(PluginStringResourceAgent).Assembly.GetManifestResourceStream("RenveVel.Strings.json"))
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
            }
        }
    }
}
