/*
 * Models the hypothesis configuration as XML-serializable groups of weighted choices. Setting
 * HypothesisGroups keeps only the groups whose JSON-logic Filter passes against the shared
 * FilterDataSource instance, keyed by name. Setting Choices rebuilds ChoicesMap and caps
 * percentages against a running total of 100. The array properties serialize from, and rebuild,
 * the dictionaries that hold the data at run time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    [XmlRoot("HypothesisConfiguration")]
    public class HypothesisConfiguration : Serialization<HypothesisConfiguration>
    {
        [XmlIgnore] public Dictionary<string, HypothesisGroup> Groups { get; set; }

        public HypothesisGroup[] HypothesisGroups
        {
            get => Groups.Values.ToArray();
            set
            {
                Groups = new Dictionary<string, HypothesisGroup>();
                // A later group with the same name replaces an earlier one. A group whose Filter
                // does not apply is dropped entirely.
                foreach (var g in value)
                    if (g.Applicable(GarneVel.ConfigService.ConfigService.FilterDataSource.GetInstance()))
                    {
                        Groups[g.Name] = g;
                    }
            }
        }
    }

    public class HypothesisGroup : Serialization<HypothesisGroup>
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("Filter")]
        public XmlNode CDataFilter
        {
            // Filter is written as a CDATA section so the JSON text needs no XML escaping. Reading
            // back a null node leaves Filter null, which Applicable treats as applicable.
            get => new XmlDocument().CreateCDataSection(Filter);
            set => Filter = value?.Value;
        }

        [XmlIgnore]
        public string Filter { get; set; }

        [XmlArray] [XmlArrayItem("Choice")]
        public Choice[] Choices
        {
            get => ChoicesMap.Values.ToArray();
            set
            {
                ChoicesMap = new Dictionary<string, Choice>();
                // Percentages are capped in input order so their sum never passes 100: for 60, 50,
                // 10 the second becomes 40 and the third 0. The cap is written back onto the
                // Choice object itself. A repeated name keeps the last Choice in the map but still
                // uses up the budget.
                var total = 100;
                foreach (var c in value)
                {
                    ChoicesMap[c.Name] = c;
                    if (c.Percentage > total)
                    {
                        c.Percentage = total;
                    }

                    total -= c.Percentage;
                }
            }
        }

        [XmlIgnore]
        public Dictionary<string, Choice> ChoicesMap { get; set; }

        /// <summary>
        /// Filters the XML group with the data source.
        /// </summary>
        /// <param name="dataSource">Data Source</param>
        /// <returns>true - applicable, false - not applicable</returns>
        public bool Applicable(GarneVel.ConfigService.ConfigService.FilterDataSource dataSource)
        {
            if (string.IsNullOrWhiteSpace(Filter))
            {
                return true;
            }

            try
            {
                // Parses Filter as JSON logic and evaluates it with the static Processor shared by
                // all groups. Any parse or evaluation exception counts as not applicable.
                return Processor.Evaluate(JToken.Parse(Filter), dataSource).IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }

    public class Choice
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("percent")]
        public int Percentage { get; set; }
    }
}
