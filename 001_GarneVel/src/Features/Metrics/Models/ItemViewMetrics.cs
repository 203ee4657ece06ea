namespace GarneVel.Features.Metrics.Models
{
    /// <summary>
    /// Item view metrics type
    /// </summary>
    public sealed class ItemViewMetrics
    {
        /// <summary>
        /// Gets or sets the item name.
        /// </summary>
        /// <value>
        /// The item name.
        /// </value>
        public string ItemName { get; set; }

        /// <summary>
        /// Gets or sets the item Category.
        /// </summary>
        /// <value>
        /// The item Category.
        /// </value>
        public string ItemCategory { get; set; }

        /// <summary>
        /// Gets or sets the item context
        /// </summary>
        /// <value>
        /// The item contex.
        /// </value>
        public string ItemContext { get; set; }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public string Duration { get; set; }

    }
}
