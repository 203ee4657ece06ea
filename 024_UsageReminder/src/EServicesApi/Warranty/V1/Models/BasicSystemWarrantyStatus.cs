namespace UsageReminder.EServicesApi.Warranty.V1.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Basic warranty status
    /// </summary>
    [DataContract]
    public class BasicSystemWarrantyStatus
    {
        /// <summary>
        ///  Gets or sets start date in Warranty information
        /// </summary>
        [DataMember(Name = "StartDate")]
        public DateTime StartDate { get; set; }

        /// <summary>
        ///  Gets or sets expiration date in Warranty information
        /// </summary>
        [DataMember(Name = "ExpirationDate")]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        ///  Gets or sets warranty status
        /// </summary>
        [DataMember(Name = "Status")]
        public WarrantyStatus Status { get; set; }

        /// <summary>
        ///  Gets or sets days remaining until final expiration date
        /// </summary>
        [DataMember(Name = "DaysRemaining")]
        public int NumberOfDaysRemainingUntilFinalExpirationDate { get; set; }

        /// <summary>
        ///  Gets or sets machine extend status
        /// </summary>
        [DataMember(Name = "IsWarrantyExtended")]
        public bool IsWarrantyExtended { get; set; }

        /// <summary>
        /// The warranty Status enumerator
        /// </summary>
        [DataContract(Name = "WarrantyStatus")]
        public enum WarrantyStatus
        {
            /// <summary>
            /// InWarranty is value 0, so a new instance starts with this status.
            /// </summary>
            InWarranty, GapInWarranty, OutOfWarranty
        }
    }
}
