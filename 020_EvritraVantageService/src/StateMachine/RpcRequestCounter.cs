/*
 * Tracks in-flight RPC requests for the service state machine through a using scope. Constructing
 * one increments the shared count and fires HandleRequest. Disposing it decrements the count and
 * fires Idle once the count is zero and every client has exited.
 */
using System;
using System.Threading;
using GarneVel.ConfigService;

namespace Evritra.VantageService.StateMachine
{
    internal class RpcRequestCounter : IDisposable
    {
        public static int RequestingCount;

        public RpcRequestCounter()
        {
            Interlocked.Add(ref RequestingCount, 1);
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.HandleRequest);
        }

        public void Dispose()
        {
            Interlocked.Add(ref RequestingCount, -1);
            if (VantageClientHelper.AllClientsExited() && RequestingCount == 0)
            {
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
            }
        }
    }
}
