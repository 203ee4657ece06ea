using System;
using System.Xml;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;

namespace GarneVel.ConfigService.ConfigService.Entity
{
    /// <summary>
    /// A part of the config that applies only where its JsonLogic filter (a CDATA element) holds on this machine's
    /// data; no filter applies everywhere, a filter that fails to evaluate applies nowhere.
    /// </summary>
    public class FilterAbleComponent
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();

        [XmlIgnore]
        public string Filter { get; set; }

        [XmlElement("Filter")]
        public XmlNode CDataFilter
        {
            get => Filter == null ? null : new XmlDocument().CreateCDataSection(Filter);
            set => Filter = value?.Value ?? value?.InnerText;
        }

        public bool Applicable(DefaultFilterDataDict data)
        {
            if (string.IsNullOrWhiteSpace(Filter))
            {
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(Filter), data).IsTruthy();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to evaluate filter {Filter}: {e.Message}");
                return false;
            }
        }
    }
}
