using System;

namespace Evritra.Uds.ClientEvents
{
    /// <summary>One user action (a page view, a click, ...) as the product logs it.</summary>
    public class ClientEvent
    {
        public string Action { get; set; }
        public string DataJson { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
