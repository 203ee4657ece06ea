// Stand-in for WMI (System.Management): an object path, "[\\server\namespace:]Class[.Key='value'[,Key2=value]]".
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The class named after the namespace (or empty for a namespace path).</summary>
        public string ClassName
        {
            get
            {
                var relative = RelativePath;
                var dot = relative.IndexOf('.');
                var name = dot < 0 ? relative : relative.Substring(0, dot);
                return name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0 ? string.Empty : name.Trim();
            }
        }

        private string RelativePath
        {
            get
            {
                var path = Path ?? string.Empty;
                var colon = path.IndexOf(':');
                return colon < 0 ? path : path.Substring(colon + 1);
            }
        }

        /// <summary>The key values the path names (Key='value' or Key=number), or none for a class path.</summary>
        internal Dictionary<string, string> Keys
        {
            get
            {
                var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var relative = RelativePath;
                var dot = relative.IndexOf('.');
                if (dot < 0)
                    return keys;
                foreach (Match m in Regex.Matches(relative.Substring(dot + 1), @"(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""|([^,]+))"))
                {
                    var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value.Trim();
                    keys[m.Groups[1].Value] = value.Replace(@"\\", @"\");
                }
                return keys;
            }
        }
    }
}
