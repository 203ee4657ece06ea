namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery
{
    /// <summary>One choice (button) of a desktop message: its text and what choosing it hands to a plugin.</summary>
    public class Option
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string EventPlugin { get; set; }
        public string EventParamForPlugin { get; set; }
    }
}
