/*
 * Starts event subscription on a thread-pool task and returns at once. First every add-in's agent
 * is initialized without simulated logon, and each failure is logged and skipped. Then the agent
 * named "this" is initialized with simulateLogon, and the event pump is told registration is done.
 * A throw in either of those last two steps is logged, and it stops the pump notification.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.Addin
{
    public class EventRegister
    {
        public static void RegisterEvents(bool simulateLogon)
        {
            Task.Run(
                delegate
                {
                    try
                    {
                        SubscribeEventsForAddins();
                        EventAgent.GetAgent("this").InitializeEventSubscription(simulateLogon);
                        global::Evritra.VantageService.EventPump.EventPump.Instance.EventRegistered();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Warn(ex.Message);
                    }
                });
        }

        private static void SubscribeEventsForAddins()
        {
            var addins = SubscriptionManager.GetAllAddins();
            foreach (var addin in addins)
            {
                try
                {
                    EventAgent.GetAgent(addin.Name).InitializeEventSubscription(false);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
            }
        }
    }
}
