/*
 * Result of showing a message: a completion reason and the result arguments, both plain strings.
 * PrivacyAlertToast compares the reason against "Displayed", "DisplayedAndDismissed" and
 * "DisplayedAndClicked".
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    public class MessageDisplayResult : Serialization<MessageDisplayResult>
    {
        [JsonProperty(PropertyName = "CompletionReason")]
        public string CompletionReason { get; set; }

        [JsonProperty(PropertyName = "ResultArguments")]
        public string ResultArguments { get; set; }
    }
}
