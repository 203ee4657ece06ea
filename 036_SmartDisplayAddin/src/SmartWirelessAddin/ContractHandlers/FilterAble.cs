/*
 * Holds a filter expression as a string and decides whether the object applies by evaluating it,
 * plus an optional extra filter, against one shared data source. XML serialization carries that
 * string as a CDATA section and JSON carries it as a parsed token, so both views read and write
 * the same Filter.
 */
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SmartWirelessAddin.ContractHandlers
{
    public class FilterAble
    {
        private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();
        private static readonly LogicProcessor Processor = new LogicProcessor();

        [JsonIgnore]
        [XmlElement("Filter")]
        public XmlCDataSection FilterXmlCData
        {
            // The new XmlDocument only serves to create the CDATA node, and a null Filter gives no
            // node.
            get => Filter == null ? null : new XmlDocument().CreateCDataSection(Filter);
            set => Filter = value?.Value;
        }


        /// <summary>
        /// This is the separate property without type conversion for serialization/deserialization
        /// When serialized as JSON/XML, The Filter object will be the actual JSON/XML object instead of the string content
        /// </summary>
        [JsonProperty("Filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            // Blank text becomes null, and text that is not valid JSON makes this getter throw.
            get => string.IsNullOrWhiteSpace(Filter) ? null : JToken.Parse(Filter);
            set => Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        [JsonIgnore]
        [XmlIgnore]
        public string Filter { get; set; }


        public static bool EvaluateFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                // A blank filter always passes, so objects without a filter apply.
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch (System.Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Failed to evaluate filter:{filter}, exception:{ex.Message}");
                // Parse or evaluation errors are logged and count as not matching.
                return false;
            }
        }


        public bool Applicable(string extraFilter = null)
        {
            return EvaluateFilter(this.Filter) && EvaluateFilter(extraFilter);
        }

    }
}
