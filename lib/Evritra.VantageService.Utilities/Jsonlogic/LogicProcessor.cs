using System.Collections;
using System.Linq;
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
    /// or an installed store app (its package family name).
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
    }
}
