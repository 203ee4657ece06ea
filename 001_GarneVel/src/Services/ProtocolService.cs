/*
 * Republishes protocol URIs from the ProtocolManager singleton through a settable callback. The
 * constructor subscribes once and hands each received Uri to the thread pool.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Protocol.Protocol;
using System;
using System.Threading.Tasks;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.Services
{
    public class ProtocolService : IProtocolService
    {
        public ProtocolService()
        {
            Protocol.Protocol.ProtocolManager.GetInstance().OnProtocolReceived += (Uri uri) => {
                Task.Run(() =>
                {
                    try
                    {
                        // The callback is read only when the task runs, so a handler assigned
                        // after construction still receives later URIs. Separate tasks may run
                        // concurrently and in any order.
                        OnProtocolReceived?.Invoke(uri);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("ProtocolService Trigger OnProtocolReceived error. "+ex.Message);
                    }
                });

            };
        }

        public Action<Uri> OnProtocolReceived { get; set; }

    }
}
