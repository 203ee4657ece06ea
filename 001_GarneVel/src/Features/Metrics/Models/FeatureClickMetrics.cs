namespace GarneVel.Features.Metrics.Models
{
    /// <summary>
    /// Feature click metrics type
    /// </summary>
    public sealed class FeatureClickMetrics
    {
        /// <summary>
        /// Gets or sets the item name.
        /// </summary>
        /// <value>
        /// The item name.
        /// </value>
        public string ItemName { get; set; }

        /// <summary>
        /// Gets or sets the item parent.
        /// </summary>
        /// <value>
        /// The item parent.
        /// </value>
        public string ItemParent { get; set; }

        /// <summary>
        /// Gets or sets the item value.
        /// </summary>
        /// <value>
        /// The item value.
        /// </value>
        public string ItemValue { get; set; }

        /// <summary>
        /// Gets or sets the app session id.
        /// </summary>
        /// <value>
        /// The app session identifier.
        /// </value>
        public string AppSessionID { get; set; }
    }
}
