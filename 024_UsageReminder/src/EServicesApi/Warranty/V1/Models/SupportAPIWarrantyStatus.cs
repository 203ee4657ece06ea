namespace UsageReminder.EServicesApi.Warranty.V1.Models
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// System warranty status
    /// </summary>
    [DataContract]
    public sealed class SupportAPIWarrantyStatus
    {
        /// <summary>
        ///  Gets or sets warranty ID
        /// </summary>
        [DataMember(Name = "ID")]
        public string ID { get; set; }

        /// <summary>
        ///  Gets or sets warranty name
        /// </summary>
        [DataMember(Name = "Name")]
        public string name { get; set; }

        /// <summary>
        ///  Gets or sets warranty serial
        /// </summary>
        [DataMember(Name = "Serial")]
        public string serial { get; set; }

        /// <summary>
        ///  Gets or sets warranty machine type
        /// </summary>
        [DataMember(Name = "MachineType")]
        public string machineType { get; set; }

        /// <summary>
        ///  Gets or sets warranty model
        /// </summary>
        [DataMember(Name = "Model")]
        public string model { get; set; }

        /// <summary>
        ///  Gets or sets warranty description
        /// </summary>
        [DataMember(Name = "Description")]
        public string description { get; set; }

        /// <summary>
        ///  Gets or sets warranty Brand
        /// </summary>
        [DataMember(Name = "Brand")]
        public string brand { get; set; }

        /// <summary>
        ///  Gets or sets warranty Country
        /// </summary>
        [DataMember(Name = "Country")]
        public string country { get; set; }

        /// <summary>
        ///  Gets or sets warranty status
        /// </summary>
        [DataMember(Name = "Status")]
        public string status { get; set; }

        /// <summary>
        ///  Gets or sets warranty boolean status // (true/false)
        /// </summary>
        [DataMember(Name = "InWarranty")]
        public bool inWarranty { get; set; }

        /// <summary>
        ///  Gets or sets warranty PopDate
        /// </summary>
        [DataMember(Name = "PopDate")]
        public string popDate { get; set; }

        /// <summary>
        ///  Gets or sets warranty Warranty Information
        /// </summary>
        [DataMember(Name = "Warranties")]
        public List<SupportAPIWarrantyInformation> warrantyInfo { get; set; }

        /// <summary>
        ///  Gets or sets warranty upgrade url
        /// </summary>
        [DataMember(Name = "UpgradeURL")]
        public string upgradeURL { get; set; }
    }
}
