/*
 * Base class that carries an optional JSON-logic filter string and decides from it whether an
 * entry applies. The same string is exposed as a `JToken` for JSON and as a CDATA element for XML,
 * and both views read and write the one `Filter` property. Evaluation uses one static
 * `LogicProcessor` and one static default data provider shared by every instance. An empty filter
 * counts as applicable, and an evaluation error counts as not applicable.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class FilterAble
    {
        /// <summary>
        /// Shared by all instances and all threads that evaluate filters.
        /// </summary>
        private static readonly LogicProcessor Processor = new LogicProcessor();
        private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();

        [XmlIgnore]
        [JsonIgnore]
        public string Filter { get; set; }

        [JsonProperty("Filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            get
            {
                // Whitespace-only text maps to null. Text that is not valid JSON makes
                // `JToken.Parse` throw when this property is read, for example during JSON
                // serialization.
                if (!string.IsNullOrWhiteSpace(Filter))
                {
                    return JToken.Parse(Filter);
                }
                return null;
            }
            set
            {
                // Stored as indented JSON text, so the string differs from the original text when
                // it came in compact form.
                Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
            }
        }

        [XmlElement("Filter")]
        [JsonIgnore]
        public XmlCDataSection FilterXmlCData
        {
            get
            {
                // Unlike `JFilter`, only null is dropped here, so an empty string is still written
                // as an empty CDATA section.
                if (Filter != null)
                {
                    var doc = new XmlDocument();
                    return doc.CreateCDataSection(Filter);
                }

                return null;
            }
            set
            {
                // A missing `Filter` element leaves `Filter` null, which `EvaluateFilter` treats
                // as applicable.
                Filter = value != null ? value.Value : null;
            }
        }

        /// <summary>
        /// Whitespace returns true. Otherwise the text is parsed and evaluated, and its result is
        /// tested for truthiness. Any parse or evaluation exception is logged and returns false.
        /// </summary>
        public static bool EvaluateFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to evaluate filter:" + filter + ", exception:" + e.Message);
            }

            return false;
        }

        public bool Applicable(string extraFilter = null)
        {
            // Both filters must pass. A null `extraFilter` always passes.
            return (EvaluateFilter(Filter) && EvaluateFilter(extraFilter));
        }
    }
}
