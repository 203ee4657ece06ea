using Evritra.VantageService.Utilities.SerializeUtil;

namespace SelveZo.PayloadTypes
{
    /// <summary>
    /// The BIOS functions the device offers (Bios.Assistant Get-SupportFunction, read by the heartbeat addin).
    /// </summary>
    public class BiosFunction : Serialization<BiosFunction>
    {
        public bool SecureWipe { get; set; }
        public bool SetupUtility { get; set; }
        public bool InterruptMenu { get; set; }
        public bool BiosAssistant { get; set; }
        public bool LogoDIY { get; set; }
    }
}
