// Stand-in for the vendor smart-standby service's client (SmartStandbyClient.RpcClient): that service is not on
// this machine, so SmartStandbyClientInitialize answers ServiceUnavailable and every query fails the same way.
namespace SmartStandbyClient
{
    public class RpcClient
    {
        /// <summary>Win32 RPC_S_SERVER_UNAVAILABLE: nobody serves the smart-standby endpoint here.</summary>
        public const int ServiceUnavailable = 1722;

        public int SmartStandbyClientInitialize() => ServiceUnavailable;

        public int ClientGetSmartStandbyEnabled(out bool enabled) => Fail(out enabled);

        public int ClientIsAutonomic(out bool autonomic) => Fail(out autonomic);

        public int ClientGetActiveStartEnd(out string activeStartEnd) => Fail(out activeStartEnd);

        public int ClientGetDaysOfWeekOff(out int daysOff) => Fail(out daysOff);

        private static int Fail<T>(out T value)
        {
            value = default(T);
            return ServiceUnavailable;
        }
    }
}
