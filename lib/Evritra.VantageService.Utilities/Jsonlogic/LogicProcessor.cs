using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Evaluates a JsonLogic rule against data (an object's properties or a dictionary's keys) through the served
    /// JsonLogic.Net evaluator with its standard operators.
    /// </summary>
    public class LogicProcessor
    {
        private readonly JsonLogicEvaluator _evaluator = new JsonLogicEvaluator(EvaluateOperators.Default);

        public object Evaluate(JToken rule, object data)
        {
            return _evaluator.Apply(rule, data);
        }
    }
}
