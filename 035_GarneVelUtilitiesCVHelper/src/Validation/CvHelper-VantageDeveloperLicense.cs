/*
 * Maps the developer license XML onto a type whose ExpiredAt element is carried as a yyyy-MM-dd
 * string and parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.Utilities.CVHelper.Validation {
    public static partial class CvHelper {
        public class VantageDeveloperLicense : Serialization<VantageDeveloperLicense> {
            [XmlIgnore] public DateTime ExpiredAt { get; set; }

            /// <summary>
            /// Only this string form reaches the XML. Setting it sets ExpiredAt to midnight of that
            /// day, and any other layout throws FormatException, which IsValidLicense catches.
            /// </summary>
            [XmlElement("ExpiredAt")]
            public string ExpiresAtString {
                get => ExpiredAt.ToString("yyyy-MM-dd");
                set => ExpiredAt = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }
}
