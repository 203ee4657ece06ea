/*
 * Subscribes and unsubscribes the add-in's events with the host's event hub. Custom event names
 * come from AddinManifestAgent.Instance. Names in CustomerEventList go through
 * EventHelper.RegisterCustomEvent. For names in NoDelayCustomerEventList, any plain subscription
 * is dropped and the name is then registered by a RegisterEvent request sent over RpcClient to the
 * GarneVel.EventHub contract. The undelayed session change subscription has its own pair of
 * methods. Returned error codes are only logged and never checked, so the loops go on and callers
 * get nothing back.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Newtonsoft.Json;

namespace AlraNix.Util
{
    internal class RegisterEventHelper
    {
        public static void RegisterAllWantedEvent()
        {
            RegisterCustomerEvent();
        }

        public static void UnregisterAllWantedEvent()
        {
            UnregisterCustomerEvent();
        }

        public static void RegisteUndelayedSessionChangeEvent()
        {
            UndelayedSessionChangeSubArgs undelayedSubArgs = new UndelayedSessionChangeSubArgs();
            // Limited to session unlock and logoff. The unregister method builds the same trigger
            // set, so a change to this set needs the same change there.
            undelayedSubArgs.Triggers = new[] { SessionChangeTrigger.SessionUnlock, SessionChangeTrigger.Logoff };
            var errorCodeUndelayedSessionChange = EventHelper.RegisterEvent(undelayedSubArgs);

            LogUtil.Logger.Info(string.Format("Register UndelayedSessionChange event,  errorCode: {0}", errorCodeUndelayedSessionChange));
        }

        public static void UnregisterUndelayedSessionChangeEvent()
        {
            UndelayedSessionChangeSubArgs undelayedSubArgs = new UndelayedSessionChangeSubArgs();
            undelayedSubArgs.Triggers = new[] { SessionChangeTrigger.SessionUnlock, SessionChangeTrigger.Logoff };
            var errorCodeUndelayedSessionChange = EventHelper.UnRegisterEvent(undelayedSubArgs);

            LogUtil.Logger.Info(string.Format("UnRegister UndelayedSessionChange event,  errorCode: {0}", errorCodeUndelayedSessionChange));
        }

        private static void RegisterCustomerEvent()
        {
            var eventList = AddinManifestAgent.Instance.CustomerEventList;
            // An empty list makes this loop do nothing; names are passed exactly as they were
            // split, with no trimming.
            foreach (var item in eventList)
            {
                var subScription = new EventSubscription();
                subScription.Name = item;
                var regRet = EventHelper.RegisterCustomEvent(subScription);
                LogUtil.Logger.Info(string.Format("RegisterCustomEvent, name: {0}, errorCode: {1}", item, regRet));
            }

            var eventListNoDelay = AddinManifestAgent.Instance.NoDelayCustomerEventList;
            foreach (var item in eventListNoDelay)
            {
                // Any plain subscription under the same name is removed before the RPC
                // registration, and the result of this call is ignored.
                EventHelper.UnRegisterCustomEvent(new EventSubscription { Name = item });

                // The anonymous object serializes to a name together with listen and track set to
                // true; the UnRegisterEvent request below sends the same shape.
                var request = new Request
                {
                    Contract = "GarneVel.EventHub",
                    Command = "RegisterEvent",
                    Payload = JsonConvert.SerializeObject(new
                    {
                        name = item,
                        listen = true,
                        track = true
                    }),
                };
                // A new RpcClient is created for each name, and the reply text is parsed back into
                // a Response only to read its ErrorCode for the log.
                var rsp0 = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson());
                var regRetEx = Response.FromJson(rsp0).ErrorCode;
                LogUtil.Logger.Info(string.Format("RegisterCustomEvent with NoDelay, name: {0}, errorCode: {1}", item, regRetEx));
            }
        }

        private static void UnregisterCustomerEvent()
        {
            var eventList = AddinManifestAgent.Instance.CustomerEventList;
            foreach (var item in eventList)
            {
                var subScription = new EventSubscription();
                subScription.Name = item;
                var regRet = EventHelper.UnRegisterCustomEvent(subScription);
                LogUtil.Logger.Info(string.Format("UnRegisterCustomEvent, name: {0}, errorCode: {1}", item, regRet));
            }

            var eventListNoDelay = AddinManifestAgent.Instance.NoDelayCustomerEventList;
            // Unregistration sends UnRegisterEvent over RPC but does not restore the plain
            // EventHelper subscription that was removed during registration.
            foreach (var item in eventListNoDelay)
            {
                var request = new Request
                {
                    Contract = "GarneVel.EventHub",
                    Command = "UnRegisterEvent",
                    Payload = JsonConvert.SerializeObject(new
                    {
                        name = item,
                        listen = true,
                        track = true
                    }),
                };
                var rsp0 = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson());
                var regRetEx = Response.FromJson(rsp0).ErrorCode;
                LogUtil.Logger.Info(string.Format("UnRegisterCustomEvent with NoDelay, name: {0}, errorCode: {1}", item, regRetEx));
            }
        }
    }
}
