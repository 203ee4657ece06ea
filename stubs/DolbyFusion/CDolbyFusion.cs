// Stand-in for the vendor's Dolby Fusion RPC client (the Dolby Voice sound-enhancer service is absent here).
// Properties are a JSON object kept in a device-state file (DOLBY_FUSION_STATE, else dolby-fusion.json under
// the temp folder). GetProperty takes a JSON object or array naming the properties (or one name) and answers
// a JSON object with their values; SetProperty takes a JSON object, stores it, answers the stored values and
// calls every registered callback once per property whose value changed, with {"name": value}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Dolby.Fusion
{
    public class CDolbyFusion
    {
        private static readonly object Sync = new object();

        private readonly List<IFusionEvent> _callbacks = new List<IFusionEvent>();

        private bool _open;

        private static string StateFile =>
            Environment.GetEnvironmentVariable("DOLBY_FUSION_STATE") ?? Path.Combine(Path.GetTempPath(), "Evritra", "dolby-fusion.json");

        /// <summary>Opens the endpoint; 0 means success.</summary>
        public long OpenRPCEndpoint()
        {
            _open = true;
            return 0;
        }

        public void CloseRPCEndpoint()
        {
            _open = false;
        }

        public void GetVersionNumber(out int major, out int minor, out int build, out int revision)
        {
            var version = (string)Read()["version"] ?? "2.0.0.0";
            var parts = version.Split('.').Select(int.Parse).ToArray();
            major = parts[0];
            minor = parts[1];
            build = parts[2];
            revision = parts[3];
        }

        public string GetProperty(string payload)
        {
            var state = Read();
            var names = Names(payload);
            var result = new JObject();
            foreach (var name in names)
            {
                result[name] = state[name]?.DeepClone() ?? JValue.CreateNull();
            }

            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        public string SetProperty(string payload)
        {
            var changes = JObject.Parse(payload);
            var changed = new List<JProperty>();
            lock (Sync)
            {
                var state = Read();
                foreach (var property in changes.Properties())
                {
                    if (!JToken.DeepEquals(state[property.Name], property.Value))
                    {
                        changed.Add(new JProperty(property.Name, property.Value.DeepClone()));
                    }

                    state[property.Name] = property.Value.DeepClone();
                }

                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                File.WriteAllText(StateFile, state.ToString());
            }

            foreach (var property in changed)
            {
                foreach (var callback in _callbacks.ToArray())
                {
                    callback.OnPropertyChanged(new JObject(property).ToString(Newtonsoft.Json.Formatting.None));
                }
            }

            return GetProperty(payload);
        }

        public void RegisterCallback(IFusionEvent callback)
        {
            if (!_open)
            {
                throw new InvalidOperationException("RPC endpoint is not open");
            }

            if (!_callbacks.Contains(callback))
            {
                _callbacks.Add(callback);
            }
        }

        public void UnregisterCallback()
        {
            _callbacks.Clear();
        }

        private static IEnumerable<string> Names(string payload)
        {
            var text = (payload ?? string.Empty).Trim();
            if (text.StartsWith("{"))
            {
                return JObject.Parse(text).Properties().Select(p => p.Name).ToList();
            }

            if (text.StartsWith("["))
            {
                return JArray.Parse(text).Select(t => (string)t).ToList();
            }

            return new[] { text };
        }

        private static JObject Read()
        {
            lock (Sync)
            {
                return File.Exists(StateFile) ? JObject.Parse(File.ReadAllText(StateFile)) : new JObject();
            }
        }
    }
}
