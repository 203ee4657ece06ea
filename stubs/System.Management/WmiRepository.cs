// Stand-in for WMI (System.Management): where instances and method calls are answered. Classes with a WmiProvider
// come from this machine; all others from the device-state JSON file, path in the environment variable
// WMI_DEVICE_STATE (default <temp>/Evritra/wmi-device-state.json, first copied from device-state.json beside this
// assembly). The file maps each class name to
//   "instances": [ { property: value, ... } ],     (the rows a query or watcher sees)
//   "types":     { property: "uint32" | "sint32" | "uint8" | "uint64" | "boolean" | "string" | "real64" ... },
//   "tables":    { table: { key: value } },        (values that methods read and write)
//   "methods":   { name: { "get": table, "key": inParam, "out": outParam } |
//                        { "set": table, "key": inParam, "value": inParam, "out": outParam, "result": value } }
// A method with no "key" uses the table key "". A class named nowhere fails with InvalidClass.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiRepository
    {
        private static readonly object Sync = new object();

        private static readonly Dictionary<string, WmiProvider> Providers = typeof(WmiProvider).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(WmiProvider)) && !t.IsAbstract)
            .Select(t => (WmiProvider)Activator.CreateInstance(t))
            .ToDictionary(p => p.ClassName, StringComparer.OrdinalIgnoreCase);

        public static string StatePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WMI_DEVICE_STATE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "Evritra", "wmi-device-state.json") : path;
            }
        }

        public static List<ManagementObject> GetInstances(string className)
        {
            if (Providers.TryGetValue(className, out var provider) && provider.GetInstances() is IEnumerable<ManagementObject> own)
                return own.ToList();
            lock (Sync)
            {
                var cls = FileClass(Load(), className);
                var types = cls["types"] as JObject;
                var result = new List<ManagementObject>();
                var index = 0;
                foreach (var row in (cls["instances"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var o = new ManagementObject(className, true);
                    foreach (var p in row.Properties())
                        o.Values[p.Name] = ToValue(p.Value, (string)types?[p.Name]);
                    o.Path = new ManagementPath(row["InstanceName"] != null
                        ? $"{className}.InstanceName='{((string)row["InstanceName"]).Replace(@"\", @"\\")}'"
                        : $"{className}.__Index={index}");
                    index++;
                    result.Add(o);
                }
                return result;
            }
        }

        public static ManagementBaseObject InvokeMethod(string className, ManagementObject target, string methodName, ManagementBaseObject inParams)
        {
            inParams = inParams ?? new ManagementBaseObject("__PARAMETERS");
            if (Providers.TryGetValue(className, out var provider) && provider.InvokeMethod(methodName, target, inParams) is ManagementBaseObject own)
                return own;
            lock (Sync)
            {
                var state = Load();
                var cls = FileClass(state, className);
                if (!(cls["methods"]?[methodName] is JObject method))
                    throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method: " + className + "." + methodName);
                var key = method["key"] == null ? string.Empty : Convert.ToString(inParams.Values.TryGetValue((string)method["key"], out var k) ? k : null);
                var outParams = new ManagementBaseObject("__PARAMETERS");
                var outName = (string)method["out"] ?? "ReturnValue";
                if (method["get"] != null)
                {
                    var value = cls["tables"]?[(string)method["get"]]?[key];
                    if (value == null)
                        throw new ManagementException(ManagementStatus.InvalidMethodParameters, $"{className}.{methodName}: no value for '{key}'");
                    outParams.Values[outName] = ToValue(value, (string)cls["types"]?[outName]);
                }
                else
                {
                    var tables = cls["tables"] as JObject ?? (JObject)(cls["tables"] = new JObject());
                    var table = tables[(string)method["set"]] as JObject ?? (JObject)(tables[(string)method["set"]] = new JObject());
                    inParams.Values.TryGetValue((string)method["value"] ?? string.Empty, out var newValue);
                    table[key] = newValue == null ? JValue.CreateNull() : JToken.FromObject(newValue);
                    Save(state);
                    outParams.Values[outName] = ToValue(method["result"] ?? new JValue(0), (string)cls["types"]?[outName]);
                }
                return outParams;
            }
        }

        /// <summary>Changes the file's instances of a class (under the same lock as every reader); saved afterwards.</summary>
        public static void Update(string className, Action<JArray> change)
        {
            lock (Sync)
            {
                var state = Load();
                var cls = FileClass(state, className);
                change(cls["instances"] as JArray ?? (JArray)(cls["instances"] = new JArray()));
                Save(state);
            }
        }

        private static JObject FileClass(JObject state, string className)
        {
            var cls = state.Properties().FirstOrDefault(p => p.Name.Equals(className, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            if (cls == null)
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class: " + className);
            return cls;
        }

        private static JObject Load()
        {
            var path = StatePath;
            if (!File.Exists(path))
            {
                var seed = Path.Combine(Path.GetDirectoryName(typeof(WmiRepository).Assembly.Location), "device-state.json");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                if (File.Exists(seed))
                    File.Copy(seed, path);
                else
                    File.WriteAllText(path, "{}");
            }
            return JObject.Parse(File.ReadAllText(path));
        }

        private static void Save(JObject state)
        {
            var path = StatePath;
            var temp = path + "." + Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(temp, state.ToString(Formatting.Indented));
            File.Copy(temp, path, true);
            File.Delete(temp);
        }

        private static object ToValue(JToken token, string type)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token is JArray array)
            {
                var elementType = type != null && type.EndsWith("[]") ? type.Substring(0, type.Length - 2) : null;
                var items = array.Select(t => ToValue(t, elementType)).ToArray();
                var clr = items.Length > 0 && items.All(i => i != null && i.GetType() == items[0].GetType()) ? items[0].GetType() : typeof(object);
                var typed = Array.CreateInstance(elementType == null && items.Length == 0 ? typeof(string) : clr, items.Length);
                Array.Copy(items, typed, items.Length);
                return typed;
            }
            switch (type?.ToLowerInvariant())
            {
                case "uint8": return token.ToObject<byte>();
                case "sint8": return token.ToObject<sbyte>();
                case "uint16": return token.ToObject<ushort>();
                case "sint16": return token.ToObject<short>();
                case "uint32": return token.ToObject<uint>();
                case "sint32": return token.ToObject<int>();
                case "uint64": return token.ToObject<ulong>();
                case "sint64": return token.ToObject<long>();
                case "real32": return token.ToObject<float>();
                case "real64": return token.ToObject<double>();
                case "boolean": return token.ToObject<bool>();
                case "string": return token.ToString();
            }
            switch (token.Type)
            {
                case JTokenType.Integer:
                    var l = token.ToObject<long>();
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return token.ToObject<double>();
                case JTokenType.Boolean: return token.ToObject<bool>();
                default: return token.ToString();
            }
        }
    }
}
