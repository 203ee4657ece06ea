// Stand-in device state for the Dolby audio engines (DS1, DAX2, DAX3 COM servers and the HSA client), which this
// machine does not have: one JSON file (DOLBY_AUDIO_STATE, else dolby-audio.json under the temp folder) holding
// which engine is installed ("engine": DAX2 or DAX3, default DAX3; DS1 is not emulated), whether the HSA service runs ("hsa",
// default true), the switch ("dolbyEnable", default true) and the active profile ("activeProfile", default 0).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DolbyDAX
{
    public static class DolbyDeviceState
    {
        private static readonly object Sync = new object();

        private static string StateFile =>
            Environment.GetEnvironmentVariable("DOLBY_AUDIO_STATE") ?? Path.Combine(Path.GetTempPath(), "Evritra", "dolby-audio.json");

        public static T Get<T>(string name, T fallback)
        {
            lock (Sync)
            {
                var state = File.Exists(StateFile) ? JObject.Parse(File.ReadAllText(StateFile)) : new JObject();
                return state[name] == null ? fallback : state[name].ToObject<T>();
            }
        }

        public static void Set(string name, object value)
        {
            lock (Sync)
            {
                var state = File.Exists(StateFile) ? JObject.Parse(File.ReadAllText(StateFile)) : new JObject();
                state[name] = JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                File.WriteAllText(StateFile, state.ToString());
            }
        }

        /// <summary>
        /// Creating the COM class of an engine that is not installed fails as COM does (class not registered).
        /// </summary>
        public static void RequireEngine(string engine)
        {
            if (!string.Equals(Get("engine", "DAX3"), engine, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Runtime.InteropServices.COMException("Class not registered", unchecked((int)0x80040154));
            }
        }
    }
}
