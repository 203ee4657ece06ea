/*
 * Defines the list of key/value settings carried by keyboard request and response payloads. Each
 * Setting serializes its key, enabled flag and error code as XML attributes and its value as
 * element text. As in CommonResponse, the error code is stored as an enum name for XML, while JSON
 * sees the integer.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <summary>
    /// These tag names match the XmlElement names used on SettingList and its Items below; keep
    /// them in step if either changes.
    /// </summary>
    internal class KeyboardXMLConstant
    {
        public const string TagSettingList = "SettingList";

        public const string TagSetting = "Setting";
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class SettingList : Serialization<SettingList>
    {
        /// <summary>
        /// Items starts as an empty list rather than null, so a SettingList with no Setting
        /// children can be iterated directly.
        /// </summary>
        public SettingList()
        {
            this.Items = new List<Setting>();
        }

        /// <remarks/>
        [JsonProperty("setting")]
        [XmlElement("Setting", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<Setting> Items { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class Setting
    {
        /// <summary>
        /// Key and Value default to empty strings, so a setting created without them still writes
        /// an empty key attribute and empty text instead of leaving them out.
        /// </summary>
        public Setting()
        {
            this.Key = string.Empty;
            this.Value = string.Empty;
        }

        /// <remarks/>
        [JsonProperty("key")]
        [XmlAttribute]
        public string Key { get; set; }

        /// <remarks/>
        [JsonProperty("value")]
        [XmlText]
        public string Value { get; set; }

        [JsonProperty("enabled")]
        [XmlAttribute]
        public XMLBoolean Enabled { get; set; }

        #region ErrorCode

        /// <summary>
        /// Do not use, for XML seriailze/deseriailze only
        /// </summary>
        [JsonIgnore]
        [XmlAttribute("errorCode")]
        public string ErrorCodeDoNotUse { get; set; }

        /// <summary>
        /// Use this method to get/set the value
        /// </summary>
        [JsonProperty("errorCode")]
        [XmlIgnore]
        public int? ErrorCode
        {
            // This uses the same case-sensitive name lookup as CommonResponse, but the text comes
            // from the errorCode attribute. For example, errorCode="Unknown" reads back as
            // (int)ErrorCodeType.Unknown, and any unrecognized text reads back as null.
            get
            {
                if (this.ErrorCodeDoNotUse == null)
                {
                    return null;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.Success.ToString()))
                {
                    return (int)ErrorCodeType.Success;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.NoCapability.ToString()))
                {
                    return (int)ErrorCodeType.NoCapability;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.InvalidOption.ToString()))
                {
                    return (int)ErrorCodeType.InvalidOption;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.Unknown.ToString()))
                {
                    return (int)ErrorCodeType.Unknown;
                }

                return null;
            }
            // Integers outside the four known codes store null, which drops the errorCode
            // attribute from the XML output.
            set
            {
                if (!value.HasValue)
                {
                    this.ErrorCodeDoNotUse = null;
                    return;
                }

                if (value == (int)ErrorCodeType.Success)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.Success.ToString();
                }
                else if (value == (int)ErrorCodeType.NoCapability)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.NoCapability.ToString();
                }
                else if (value == (int)ErrorCodeType.InvalidOption)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.InvalidOption.ToString();
                }
                else if (value == (int)ErrorCodeType.Unknown)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.Unknown.ToString();
                }
                else
                {
                    this.ErrorCodeDoNotUse = null;
                }
            }
        }

        #endregion
    }
}
