using System.Collections.Generic;

namespace RenveVel.Model.MessageHistory
{
    /// <summary>
    /// The toasts shown for each network, numbered, with what the user chose on them.
    /// </summary>
    public class MessageHistory
    {
        public List<MessageNetwork> Networks { get; set; } = new List<MessageNetwork>();
    }

    public class MessageNetwork
    {
        public string Ssid { get; set; }

        public List<MessageRecord> Records { get; set; } = new List<MessageRecord>();
    }

    public class MessageRecord
    {
        public AssessmentLevel? Level { get; set; }

        public int? No { get; set; }

        public MessageAction? Action { get; set; }
    }

    public enum MessageAction
    {
        Ignore,
        Trust,
    }
}
