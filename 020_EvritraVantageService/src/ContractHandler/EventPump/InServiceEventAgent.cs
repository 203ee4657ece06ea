using System;
using GarneVel.ConfigService.Hypothesis;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    /// <summary>
    /// The service's own place in the event hub ("this"): it receives the self-selected profile a client announces
    /// (SelfSelectChanged) and hands it to the filter data, and it sends the session events the service raises
    /// (such as the simulated logon) to the addins subscribed to them.
    /// </summary>
    internal class InServiceEventAgent : EventAgent, IServiceEventAgent
    {
        private const string SelfSelectChanged = "SelfSelectChanged";

        private static readonly Lazy<InServiceEventAgent> InstanceLazy = new Lazy<InServiceEventAgent>(() => new InServiceEventAgent());

        private InServiceEventAgent() : base("this")
        {
        }

        public static InServiceEventAgent Instance => InstanceLazy.Value;

        public event EventHandler<SelfSelectConfig> SelfSelectChangeEvent;

        public override void InitializeEventSubscription(bool simulateLogon)
        {
            RegisterEvent(new EventSubscription { Name = SelfSelectChanged });
            if (simulateLogon)
            {
                SimulateSessionChangeEvents();
            }
        }

        public override int FireEvent(Event ev)
        {
            if (ev.Name == SelfSelectChanged)
            {
                SelfSelectChangeEvent?.Invoke(this, SelfSelectConfig.FromJson(ev.EventArgs));
            }
            else if (ev.Name == "SessionChangeEvent" || ev.Name == "UndelayedSessionChangeEvent")
            {
                global::Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(new Event { Name = ev.Name, EventArgs = ev.EventArgs });
            }

            return base.FireEvent(ev);
        }
    }
}
