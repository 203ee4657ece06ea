// Stand-in device state of the WinRT device and package APIs (no such devices or packages here): one JSON file,
// path in WINRT_DEVICE_STATE (default <temp>/Evritra/winrt-device-state.json). Keys, with their defaults:
//   "packages":       installed package family names with version, [{ "familyName", "version": "a.b.c.d" }]
//                     (default: the Dolby Vision app's headless package)
//   "audioCapture":   { "default": endpoint id, "devices": [{ "id", "name" }] }  (one internal microphone array)
//   "audioModules":   { endpoint id: [{ "classId", "displayName", "instanceId" }] }  (the Qualcomm EC, NS, SF modules)
//   "moduleValues":   { classId: value the module holds }  (EC 1, NS 0, SF 3)
//   "bluetooth":      Bluetooth devices [{ "id", "name", "isConnected" }]  (none)
//   "bleAdvertisements": devices advertising over Bluetooth LE [{ "address", "manufacturerData": [{ "companyId",
//                     "data": "hex bytes, dash-separated" }] }]  (none)
//   "dolbyVision":    { "mode": picture mode, "modes": [names] }  (DV_Dark; DV_Dark, DV_Bright, DV_Vivid)
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Windows
{
    internal static class WinRTDeviceState
    {
        private static readonly object Sync = new object();

        private static readonly JObject Defaults = JObject.Parse(@"{
  'packages': [ { 'familyName': 'DolbyLaboratories.DolbyVisionAccess_rz1tebttyb220', 'version': '1.0.0.0' } ],
  'audioCapture': { 'default': 'capture-internal', 'devices': [ { 'id': 'capture-internal', 'name': 'Microphone Array' } ] },
  'audioModules': { 'capture-internal': [
    { 'classId': '{8A0537FD-E1A5-483D-9343-5BC27498EBE3}', 'displayName': 'Echo Cancellation', 'instanceId': 1 },
    { 'classId': '{CC962E46-3072-4CCF-B4B7-12DEF8EBB192}', 'displayName': 'Noise Suppression', 'instanceId': 2 },
    { 'classId': '{5C169D8E-464D-4276-8601-8E6B9836DCDA}', 'displayName': 'Sound Focus', 'instanceId': 3 } ] },
  'moduleValues': { '{8A0537FD-E1A5-483D-9343-5BC27498EBE3}': 1, '{CC962E46-3072-4CCF-B4B7-12DEF8EBB192}': 0, '{5C169D8E-464D-4276-8601-8E6B9836DCDA}': 3 },
  'dolbyVision': { 'mode': 'DV_Dark', 'modes': [ 'DV_Dark', 'DV_Bright', 'DV_Vivid' ] }
}");

        private static string StatePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WINRT_DEVICE_STATE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "winrt-device-state.json") : path;
            }
        }

        public static JToken Get(string key)
        {
            lock (Sync)
            {
                var state = File.Exists(StatePath) ? JObject.Parse(File.ReadAllText(StatePath)) : new JObject();
                return state[key] ?? Defaults[key];
            }
        }

        public static void Set(string key, JToken value)
        {
            lock (Sync)
            {
                var state = File.Exists(StatePath) ? JObject.Parse(File.ReadAllText(StatePath)) : new JObject();
                state[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllText(StatePath, state.ToString());
            }
        }
    }
}
