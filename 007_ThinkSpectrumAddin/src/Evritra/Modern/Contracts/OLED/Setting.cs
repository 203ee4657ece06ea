namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// One display setting (or, in a request, one option of the call) by name and value.
    /// </summary>
    public class Setting
    {
        public string key { get; set; }

        public string value { get; set; }

        /// <summary>What starts a dimmer setting's timer (None, KeyMouseIdleHalf, ...), as the heartbeat reads it.</summary>
        public string trigger { get; set; }

        /// <summary>A dimmer setting's timer in seconds.</summary>
        public string timer { get; set; }
    }
}
