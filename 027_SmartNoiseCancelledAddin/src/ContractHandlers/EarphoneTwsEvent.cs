/*
 * Lazily creates one shared instance behind a lock and relays an integer connection status to
 * subscribers of OnConnectStatusChangedEvent whenever RaiseConnectStatusChangedEvent is called.
 */
namespace SmartNoiseCancelledAddin.ContractHandlers
{
    using System;
    internal class EarphoneTwsEvent
    {
        public EarphoneTwsEvent() { }

        public static EarphoneTwsEvent Instance
        {
            get
            {
                lock (_obj)
                {
                    if (_instance == null)
                    {
                        _instance = new EarphoneTwsEvent();
                    }

                    return _instance;
                }
            }
        }

        private static readonly object _obj = new object();
        private static EarphoneTwsEvent _instance;

        public event Action<Int32> OnConnectStatusChangedEvent;

        public void RaiseConnectStatusChangedEvent(Int32 connectStatus)
        {
            // With no subscribers the null-conditional invoke does nothing, so a status raised
            // before anyone subscribes is lost.
            OnConnectStatusChangedEvent?.Invoke(connectStatus);
        }
    }
}
