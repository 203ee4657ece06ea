/*
 * Describes one downloadable app package as attributes on an XML `App` element, with a filter
 * inherited from `FilterAble`. The two hashes and the file name are stored as given but always
 * read back lower-cased, so comparisons against them see one spelling. The install percent is held
 * as a nullable float and exposed to XML only through a string attribute that clamps and truncates
 * it. A static helper turns a free-form version string into a `Version` and falls back to 0.0.0.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("App")]
    public class AppComponent : FilterAble
    {
        /// <summary>
        /// Hash of the manifest
        /// </summary>
        [XmlAttribute("manifestHash")]
        public string ManifestHash
        {
            // Only the getter lower-cases, so serializing writes the lower-cased form and a null
            // stays null.
            get { return _manifestHash?.ToLowerInvariant(); }
            set { _manifestHash = value; }
        }

        /// <summary>
        /// The name of the component
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// The version of the component
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// The install percent
        /// Valid value [0,100]
        /// </summary>
        [XmlAttribute("percent")]
        public string PercentAttrib
        {
            // Formats with three decimals in invariant culture, so 12.5 becomes "12.500". A null
            // `Percent` yields a null string, and `XmlSerializer` omits the attribute.
            get => Percent?.ToString("F3", CultureInfo.InvariantCulture);
            set
            {
                if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out float ret))
                {
                    // Clamps to [0,100] and truncates to three decimals: "-5" gives 0, "150" gives
                    // 100, and "42.12345" gives Floor(42123.45)/1000 = 42.123.
                    Percent = (ret < 0) ? 0 : (ret > 100) ? 100 : (float)(Math.Floor(ret * 1000) / 1000.0F);
                    return;
                }
                // A null or unparsable attribute value clears the percent instead of keeping the
                // old one.
                Percent = null;
            }
        }

        /// <summary>
        /// Kept out of XML because `PercentAttrib` is the serialized form of this value.
        /// </summary>
        [XmlIgnore]
        public float? Percent { get; set; }

        /// <summary>
        /// Zip file's hash value
        /// </summary>
        [XmlAttribute("hash")]
        public string Hash
        {
            get { return _hash?.ToLowerInvariant(); }
            set { _hash = value; }
        }

        /// <summary>
        /// Zip file's name online.
        /// </summary>
        [XmlAttribute("fileName")]
        public string FileName
        {
            get { return _fileName?.ToLowerInvariant(); }
            set { _fileName = value; }
        }

        [XmlAttribute("rollbackFrom")]
        public string RollbackFrom { get; set; }

        [XmlAttribute("fromSecondaryServer")]
        public bool FromSecondaryServer { get; set; }

        private string _hash;
        private string _manifestHash;
        private string _fileName;

        /// <summary>
        /// Returns 0.0.0 for null, empty or unmatched input, so callers always get a comparable
        /// `Version`.
        /// </summary>
        public static Version ExtractVersionFromString(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return new Version("0.0.0");
            }
            // Takes one to four dot-separated numbers at the start, and they must be followed by
            // the end or a character that is neither a dot nor a digit. "1.2.3-beta" gives
            // "1.2.3", while "1.2.3.4.5" matches nothing and gives 0.0.0.
            Match m = Regex.Match(version, @"^(\d+(\.\d+){0,3})(?=$|[^.\d])");
            // `Version.TryParse` needs at least two parts, so "7" matches the pattern but still
            // ends as 0.0.0, as does a part too large for an int.
            if (m.Success && System.Version.TryParse(m.Value, out var ver))
            {
                return ver;
            }
            return new Version("0.0.0");
        }
    }
}
