/*
 * A power profile that sends a request with contract "Dependency" and command "Detach" through
 * RpcClient when power saving starts, and command "Attach" when it ends. Both methods finish
 * synchronously and return a completed task, and the cancellation token is not read.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.PowerManagement
{
    internal class DetachAddinsProfile : IPowerProfile
    {
        public Task EnterPowerSavingAsync(CancellationToken token)
        {
            NotifyServcie("Detach");

            return Task.CompletedTask;
        }

        public Task ExitPowerSavingAsync()
        {
            NotifyServcie("Attach");

            return Task.CompletedTask;
        }

        private void NotifyServcie(string command)
        {
            try
            {
                LogUtil.Logger.Info("NotifyService " + command);
                var request = new Request()
                {
                    Contract = "Dependency",
                    Command = command
                };
                // A new client with a fixed identifier string is created on every call. Any
                // exception from building or sending the request is logged as a warning and
                // swallowed, so the profile never throws to its caller.
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                rpcClient.MakeRequest(request.ToJson());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Notify VantageService error, ErrMsg: " + ex.Message);
            }
        }
    }
}
