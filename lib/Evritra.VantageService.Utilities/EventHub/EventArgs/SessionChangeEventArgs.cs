using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// Reasons of a session change, numbered as Windows numbers them (WTS_SESSION_*).
    /// </summary>
    public enum SessionChangeTrigger
    {
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        // The machine resumes from a modern-standby freeze.
        MachineUnfrozen = 100,
        // Other spellings the addins use.
        LOGON = SessionLogon,
        Logon = SessionLogon,
        Logoff = SessionLogoff,
        SESSION_LOGON = SessionLogon,
        SESSION_UNLOCK = SessionUnlock,
        SessionUnlocked = SessionUnlock,
    }

    public class SessionChangeEventArgs : Serialization<SessionChangeEventArgs>
    {
        [JsonProperty("trigger")]
        public SessionChangeTrigger Trigger { get; set; }

        [JsonProperty("sessionId")]
        public int SessionId { get; set; }
    }
}
