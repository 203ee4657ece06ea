namespace GarneVel.Features.Metrics.Models
{     
    /// <summary>     
    /// Page view metrics type     
    /// </summary>     
    public sealed class PageViewMetrics
    {
        /// <summary>         
        /// Gets or sets the page name.         
        /// </summary>         
        public string PageName { get; set; }
        /// <summary>         
        /// Gets or sets the page context.         
        /// </summary>         
        public string PageContext { get; set; }

        /// <summary>         
        /// Gets or sets the page duration.         
        /// </summary>         
        public int PageDuration { get; set; }

        /// <summary>         
        /// Gets or sets the app session id.         
        /// </summary>         
        public string AppSessionID { get; set; }

        /// <summary>         
        /// Gets or sets the online status.         
        /// </summary>         
        public int OnlineStatus { get; set; }
    }
}
