using GarneVel.RpcCommon;

namespace GarneVel
{
    /// <summary>A request with string contract, command and payload, as the shell sends to the service.</summary>
    public class RpcApiLaunch : Invocation<string, string, string>
    {
        public RpcApiLaunch(string contract, string command, string payload) : base(contract, command, payload)
        {
        }
    }
}
