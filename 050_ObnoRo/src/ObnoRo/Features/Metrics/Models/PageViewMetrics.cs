using Newtonsoft.Json.Linq;

namespace ObnoRo.Features.Metrics.Models
{
    /// <summary>
    /// Page view metrics type (as the shell's, 001).
    /// </summary>
    public sealed class PageViewMetrics
    {
        public string PageName { get; set; }

        public string PageContext { get; set; }

        public int PageDuration { get; set; }

        public string AppSessionID { get; set; }

        public int OnlineStatus { get; set; }

        public JObject ToJsonObject()
        {
            return JObject.FromObject(this);
        }
    }
}
