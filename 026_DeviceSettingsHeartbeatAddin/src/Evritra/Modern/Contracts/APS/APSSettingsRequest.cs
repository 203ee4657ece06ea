using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.APS
{
    /// <summary>
    /// Represents root node of settings container for APS request.
    /// </summary>
    public class APSSettingsRequest
    {
        /// <summary>
        /// Backs SettingList and starts empty. The property uses XmlElement rather than XmlArray,
        /// so each item becomes its own SettingList element directly under the root, with no
        /// wrapper.
        /// </summary>
        private List<SettingList> itemsField;

        /// <summary>
        /// Initializes a new instance of the APSSettingsRequest class.
        /// </summary>
        public APSSettingsRequest()
        {
            this.itemsField = new List<SettingList>();
        }

        /// <summary>
        /// The settings list.
        /// </summary>
        [JsonProperty("SettingList")]
        [XmlElement("SettingList", Form = XmlSchemaForm.Unqualified)]
        public List<SettingList> SettingList
        {
            get
            {
                return this.itemsField;
            }

            set
            {
                this.itemsField = value;
            }
        }
    }

    /// <summary>
    /// Represent setting item container for APS request.
    /// </summary>
    public class SettingList
    {
        /// <summary>
        /// Same pattern one level down: each Setting is a repeated element inside its SettingList.
        /// </summary>
        private List<Setting> settingField;

        /// <summary>
        /// Initializes a new instance of the SettingList class.
        /// </summary>
        public SettingList()
        {
            this.settingField = new List<Setting>();
        }
        /// <summary>
        /// IsNullable makes a null list entry serialize as an element marked xsi:nil instead of
        /// being dropped.
        /// </summary>
        [JsonProperty("Setting")]
        [XmlElement("Setting", Form = XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<Setting> Setting
        {
            get
            {
                return this.settingField;
            }

            set
            {
                this.settingField = value;
            }
        }
    }

    /// <summary>
    /// Represent setting item container for APS request. Basic class to hold a key value pair.
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// This Setting has no constructor, so Key and Value start as null. The common Setting type
        /// starts with empty strings instead. Here JSON names the value "value".
        /// </summary>
        private string keyField;
        private string valueField;
        /// <summary>
        /// Configure key
        /// </summary>
        [JsonProperty("key")]
        [XmlAttribute("key")]
        public string Key
        {
            get
            {
                return this.keyField;
            }

            set
            {
                this.keyField = value;
            }
        }

        /// <summary>
        ///     Configure Value
        /// </summary>
        [JsonProperty("value")]
        [XmlText]
        public string Value
        {
            get
            {
                return this.valueField;
            }

            set
            {
                this.valueField = value;
            }
        }
    }

}
