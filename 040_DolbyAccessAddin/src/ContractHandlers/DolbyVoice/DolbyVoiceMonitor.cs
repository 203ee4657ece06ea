/*
 * Receives property-change callbacks from the Dolby Fusion client and republishes them on the
 * event hub as Evritra.DolbyAccess.DolbyVoiceNotify events. Only the first property of the
 * incoming JSON object is forwarded. Its name decides whether the event is labelled a device
 * change or a property change, and any further properties are ignored.
 */
using Dolby.Fusion;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace DolbyAccessAddin.ContractHandlers.DolbyVoice
{
    public class DolbyVoiceMonitor : IFusionEvent
    {
        public void OnPropertyChanged(string payload)
        {
            try
            {
                LogUtil.Logger.Info("dolby voice DolbyVoiceMonitor [payload]:" + payload);
                var updateProgressEvent = new Event
                {
                    Name = "Evritra.DolbyAccess.DolbyVoiceNotify"
                };

                // Malformed JSON, or an object with no properties (First throws), lands in the
                // catch below, so the callback logs and fires nothing.
                JObject jObject = JObject.FromObject(JsonConvert.DeserializeObject(payload));
                // The comparison ignores case, so "deviceId" and "DeviceID" both match. For
                // {"deviceId":"abc"} the args become
                // {"PayloadType":"deviceChanged","JsonPayloadKey":"deviceId","JsonPayloadValue":"abc"}.
                if (jObject.Properties().First().Name.ToLower() == "deviceid")
                {
                    var updateProgressArgs = new
                    {
                        PayloadType = "deviceChanged",
                        JsonPayloadKey = jObject.Properties().First().Name,
                        JsonPayloadValue = jObject.Properties().First().Value.ToString()
                    };
                    updateProgressEvent.EventArgs = JsonConvert.SerializeObject(updateProgressArgs);
                }
                else
                {
                    var updateProgressArgs = new
                    {
                        PayloadType = "propertyChanged",
                        JsonPayloadKey = jObject.Properties().First().Name,
                        JsonPayloadValue = jObject.Properties().First().Value.ToString()
                    };
                    updateProgressEvent.EventArgs = JsonConvert.SerializeObject(updateProgressArgs);
                }

                LogUtil.Logger.Info("DolbyVoiceMonitor:updateProgressEvent.EventArgs=" + updateProgressEvent.EventArgs);
                EventHelper.FireCustomEvent(updateProgressEvent);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that a bad notification does not propagate
                // back into the Fusion client's callback.
                LogUtil.Logger.Error($"Evritra.DolbyAccess.DolbyVoiceNotify error,message:{ex.Message}");
            }

        }
    }
}
