/*
 * Describes a toast message as the JSON payload sent for display, plus three fields excluded from
 * JSON for local bookkeeping. Most values, including dates, flags and the revision, travel as
 * strings rather than typed values. ParseProority turns the Priority text into PriorityNumber:
 * "P3" or "p3" becomes 3. Anything missing or unreadable becomes int.MaxValue, which puts it at or
 * after every parsed priority in ascending order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    public class Message : Serialization<Message>
    {
        /// <summary>
        /// Id is a Guid, so deserializing fails for any id that is not valid Guid text.
        /// </summary>
        [JsonProperty(PropertyName = "Id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "Title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "LastModified")]
        public string LastModified { get; set; }

        [JsonProperty(PropertyName = "Revision")]
        public string Revision { get; set; }

        [JsonProperty(PropertyName = "Priority")]
        public string Priority { get; set; }

        [JsonProperty(PropertyName = "Category")]
        public string Category { get; set; }

        [JsonProperty(PropertyName = "Association")]
        public string Association { get; set; }

        [JsonProperty(PropertyName = "DateCreated")]
        public string DateCreated { get; set; }

        [JsonProperty(PropertyName = "DateLastUpdated")]
        public string DateLastUpdated { get; set; }

        [JsonProperty(PropertyName = "FormatVersion")]
        public string FormatVersion { get; set; }

        /// <summary>
        /// RequestRequired is text, not a bool; the toast builder below sends the string "true".
        /// </summary>
        [JsonProperty(PropertyName = "RequestRequired")]
        public string RequestRequired { get; set; }

        [JsonProperty(PropertyName = "MessageType")]
        public string MessageType { get; set; }

        [JsonProperty(PropertyName = "Aumid")]
        public string AppUserModelId { get; set; }

        [JsonProperty(PropertyName = "Pfn")]
        public string PackageFamilyName { get; set; }

        [JsonProperty(PropertyName = "TemplateName")]
        public string TemplateName { get; set; }

        // 过期时间，格式：天.小时:分钟:秒
        [JsonProperty(PropertyName = "Timespan")]
        public string Timespan { get; set; }

        // 消息具体内容，需要注意消息大小，0-4000 bytes
        [JsonProperty(PropertyName = "TemplateData")]
        public string TemplateData { get; set; }

        // 推送的条件(键值对，权重等）
        [JsonProperty(PropertyName = "CommonRules")]
        public JToken CommonRules { get; set; }

        /// <summary>
        /// Both rule sets are kept as raw JToken trees, so any JSON shape is accepted without a
        /// typed model.
        /// </summary>
        [JsonProperty(PropertyName = "SmartMessageRules")]
        public JToken SmartMessageRules { get; set; }

        // 推送起始时间，格式：yyyy-MM-ddTHH:mm:ss
        [JsonProperty(PropertyName = "DisplayStartDate")]
        public string DisplayStartDate { get; set; }

        // 推送结束时间，格式：yyyy-MM-ddTHH:mm:ss
        [JsonProperty(PropertyName = "DisplayEndDate")]
        public string DisplayEndDate { get; set; }

        // AudienceTest is used for testing smart messaging using audience testing, do not remove
        [JsonProperty(PropertyName = "AudienceTest")]
        public bool AudienceTest { get; set; }

        [JsonProperty(PropertyName = "Initiative")]
        public string Initiative { get; set; }

        /// <summary>
        /// The JsonIgnore fields are never written to or read from the payload. They exist only on
        /// the in-memory object.
        /// </summary>
        [JsonIgnore]
        public string SessionId { get; set; }

        [JsonIgnore]
        public MessageSourceType SourceType { get; set; }

        /// <summary>
        /// Filled in by ParseProority; it stays 0 until that method runs.
        /// </summary>
        [JsonIgnore]
        public int PriorityNumber { get; set; }

    }

    /// <summary>
    ///   Extensiion class for message
    /// </summary>
    public static class ExtensionMessage
    {
        /// <summary>
        /// parser for priority
        /// </summary>
        /// <param name="msg"></param>
        public static void ParseProority(this Message msg)
        {
            // msg must not be null. This access sits outside the try, so a null msg throws to the
            // caller instead of being logged.
            if (string.IsNullOrEmpty(msg.Priority))
            {
                msg.PriorityNumber = int.MaxValue;
            }
            else
            {
                try
                {
                    // Only the first character picks the format. "p5" gives 5 and "P12" gives 12,
                    // while "5" or "x1" fall to the default branch and get int.MaxValue.
                    char firstChar = msg.Priority[0];
                    switch (firstChar)
                    {
                        case 'P':
                        case 'p':
                            int priorityNumber = 0;
                            // TryParse accepts a sign, so "P-1" gives -1. For a lone "P",
                            // Substring(1) is empty and fails to parse, so it gets int.MaxValue.
                            if (!int.TryParse(msg.Priority.Substring(1), out priorityNumber))
                            {
                                msg.PriorityNumber = int.MaxValue;
                            } 
                            else
                            {
                                msg.PriorityNumber = priorityNumber;
                            }
                            break;
                        default:
                            msg.PriorityNumber = int.MaxValue;
                            break;
                    }
                } 
                catch (Exception e)
                {
                    // Any exception gets the same int.MaxValue fallback as the other failure paths
                    // and is logged at Info level along with the message id.
                    msg.PriorityNumber = int.MaxValue;
                    LogUtil.Logger.Info("Parse Proority error. msg id: " + msg.Id.ToString() + ", priority: " + msg.Priority + ", error: " + e.Message);
                }
            }
        }
    }
}
