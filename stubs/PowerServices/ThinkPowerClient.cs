// Stand-in for the vendor power service's client (ThinkPowerClient.RpcClient): the power management service and
// its driver (easy resume, intelligent cooling, always-on USB, charge thresholds) are not on this machine, so the
// client cannot connect: ClientInitialize answers ServiceUnavailable and every query fails the same way.
namespace ThinkPowerClient
{
    public class RpcClient
    {
        /// <summary>Win32 RPC_S_SERVER_UNAVAILABLE: nobody serves the power service's endpoint here.</summary>
        public const int ServiceUnavailable = 1722;

        public int ClientInitialize() => ServiceUnavailable;

        public int UpdateSmartBatteryStatus(int batteryIndex) => ServiceUnavailable;

        public int ClientGetChargeThreshold(int batteryIndex, ref bool isSupported, ref bool isEnabled, ref int startValue, ref int stopValue)
        {
            isSupported = false;
            return ServiceUnavailable;
        }

        public int ClientIsEasyResumeCapable(out bool capable) => Fail(out capable);

        public int ClientGetEasyResumeEnabled(out bool enabled) => Fail(out enabled);

        public int ClientGetEasyResumeLockTimeout(out int timeout) => Fail(out timeout);

        public int ClientIsIntelligentCoolingCapable(ref bool capable) => Fail(out capable);

        public int ClientGetIntelligentCooling(ref bool enabled) => Fail(out enabled);

        public int ClientIsIntelligentCoolingAutoModeSupport(ref bool supported) => Fail(out supported);

        public int ClientGetIntelligentCoolingAutoMode(ref bool enabled) => Fail(out enabled);

        public int ClientIntelligentCoolingType(out int type) => Fail(out type);

        public int ClientIsAlwaysOnUsbCapable(out bool capable) => Fail(out capable);

        public int ClientGetAlwaysOnUSBValue(out int value) => Fail(out value);

        private static int Fail<T>(out T value)
        {
            value = default(T);
            return ServiceUnavailable;
        }
    }
}
