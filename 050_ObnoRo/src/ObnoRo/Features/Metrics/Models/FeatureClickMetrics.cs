using Newtonsoft.Json.Linq;

namespace ObnoRo.Features.Metrics.Models
{
    /// <summary>
    /// Feature click metrics type (as the shell's, 001).
    /// </summary>
    public sealed class FeatureClickMetrics
    {
        public string ItemName { get; set; }

        public string ItemParent { get; set; }

        public string ItemValue { get; set; }

        public string AppSessionID { get; set; }

        public JObject ToJsonObject()
        {
            return JObject.FromObject(this);
        }
    }
}
