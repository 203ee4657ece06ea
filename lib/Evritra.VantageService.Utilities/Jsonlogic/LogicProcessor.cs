using System.Collections;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Evaluates a JsonLogic rule against data (an object's properties or a dictionary's keys) through the served
    /// JsonLogic.Net evaluator with its standard operators, plus the filters' own operator
    /// <c>{"InstalledApps.Any": name | [names]}</c>: true when any name is an installed program (its uninstall key)
    /// or an installed store app (its package family name); and <c>{"InstalledAppVersion": name}</c>: the version of the
    /// addin of that name installed under the addin root (its manifest's), else of the program or store app, else null.
    /// </summary>
    public class LogicProcessor
    {
        private readonly JsonLogicEvaluator _evaluator;

        public LogicProcessor()
        {
            var operators = new EvaluateOperators();
            operators.AddOperator("InstalledApps.Any", (processor, args, data) => args
                .Select(arg => processor.Apply(arg, data))
                .SelectMany(value => value is IEnumerable list && !(value is string) ? list.Cast<object>() : new[] { value })
                .Any(name => IsInstalled(name?.ToString())));
            operators.AddOperator("InstalledAppVersion", (processor, args, data) =>
                InstalledVersion(args.Length == 0 ? null : processor.Apply(args[0], data)?.ToString()));
            _evaluator = new JsonLogicEvaluator(operators);
        }

        public object Evaluate(JToken rule, object data)
        {
            return _evaluator.Apply(rule, data);
        }

        private static bool IsInstalled(string name)
        {
            return !string.IsNullOrEmpty(name)
                && (Device.Registry.QueryAll(CachedWin32AppModel.UninstallKey + name) != null
                    || new UapAppModel().GetAppxVersion(name) != null);
        }

        private static string InstalledVersion(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var manifest = Path.Combine(VantageConfigUtil.AddinRootFolder, name, "AddinManifest.xml");
            return File.Exists(manifest)
                ? AddinManifest.FromXml(File.ReadAllText(manifest)).Version
                : new CachedWin32AppModel().GetAppVersion(name) ?? new UapAppModel().GetAppxVersion(name);
        }
    }
}
