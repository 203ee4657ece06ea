namespace UsageReminder.EServicesApi.Warranty.V1.Models
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Warranty information
    /// </summary>
    [DataContract(Name = "Warranties", Namespace = "")]
    public sealed class SupportAPIWarrantyInformation
    {
        /// <summary>
        /// Gets or sets the Warranty Type. (1 = Base, 2 = Upgrade, 3 = Extended, 4 = Contract, 5 = Instant)
        /// </summary>
        [DataMember(Name = "Type")]
        public string type { get; set; }

        /// <summary>
        /// Gets or sets the Warranty category. (1 = Machine, 2 = Component)
        /// </summary>
        [DataMember(Name = "Category")]
        public string category { get; set; }

        /// <summary>
        /// Gets or sets the Warranty delivery type, if any (null for defaults)
        /// </summary>
        [DataMember(Name = "DeliveryType")]
        public string deliveryType { get; set; }

        /// <summary>
        /// Gets or sets the Warranty code, if any (null for defaults)
        /// </summary>
        [DataMember(Name = "Code")]
        public string code { get; set; }

        /// <summary>
        /// Gets or sets the Warranty duration in days
        /// </summary>
        [DataMember(Name = "Duration")]
        public int duration { get; set; }

        /// <summary>
        /// Gets or sets the Warranty name
        /// </summary>
        [DataMember(Name = "Name")]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the Warranty description
        /// </summary>
        [DataMember(Name = "Description")]
        public string description { get; set; }

        /// <summary>
        /// Gets or sets the Warranty start date
        /// </summary>
        [DataMember(Name = "Start")]
        public string startDate { get; set; }

        /// <summary>
        /// Gets or sets the Warranty end date
        /// </summary>
        [DataMember(Name = "End")]
        public string endDate { get; set; }
    }
}
