using System;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.CustomEvents.IdleEvent
{
    /// <summary>
    /// Vantage.BleDeviceMonitor NotifyIdle: the payload names the process id of the client going idle (else the
    /// caller's); its BLE devices are released once it has exited.
    /// </summary>
    public class ProcessExitCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback = null)
        {
            var pid = int.TryParse(req.Payload?.Trim('"', ' '), out var given) ? given : (int)req.CallerPid;
            IdleMonitor.Watch(pid);
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
        }
    }
}
