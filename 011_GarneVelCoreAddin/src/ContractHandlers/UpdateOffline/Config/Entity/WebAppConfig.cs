/*
 * Root of the app configuration XML, whose `DeployZone` elements become the subscription list. It
 * loads from and saves to an XML string through the shared serialization helpers.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("WebAppConfig")]
    public class WebAppConfig
    {
        [XmlElement("DeployZone")]
        public List<UpdateSubscription> Subscriptions { get; set; }

        /// <summary>
        /// Parsing only; no trust check happens here, so callers check the payload first.
        /// </summary>
        public static WebAppConfig FromXml(string payload)
        {
            return Serialization<WebAppConfig>.FromXml(payload);
        }

        public string ToXml()
        {
            return XmlStringSerializer.Serialize(this);
        }
    }
}
