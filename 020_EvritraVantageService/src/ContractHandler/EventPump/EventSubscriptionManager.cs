using System.Collections.Concurrent;
using System.Linq;
using Evritra.VantageService.EventPump;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.EventPump.KnownEventSource;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    /// <summary>
    /// The subscriptions of one subscriber, one per event name (a second subscription to the same event widens the
    /// first), registered with the event pump under the subscriber's name; the schedules a subscriber asks for
    /// become scheduled tasks.
    /// </summary>
    internal class EventSubscriptionManager
    {
        private readonly string _name;

        private readonly ConcurrentDictionary<string, EventSubscription> _subscriptions = new ConcurrentDictionary<string, EventSubscription>();

        public EventSubscriptionManager(string name)
        {
            _name = name;
        }

        public bool SubScribeEvent(EventSubscription subscription)
        {
            lock (_subscriptions)
            {
                _subscriptions.TryGetValue(subscription.Name, out var old);
                var merged = old.Merge(subscription);
                if (old != null)
                {
                    global::Evritra.VantageService.EventPump.EventPump.Instance.UnRegisterEvent(_name, old);
                }

                _subscriptions[subscription.Name] = merged;
                global::Evritra.VantageService.EventPump.EventPump.Instance.RegisterEvent(_name, merged);
                if (subscription.EventSubArgs is ScheduleSubArgs schedules)
                {
                    SchedulerEventSource.Instance.Register(schedules);
                }

                return true;
            }
        }

        /// <summary>
        /// Takes away what the subscription names (a whole custom event, or some schedules); false when the
        /// subscriber held none of it.
        /// </summary>
        public bool UnSubscribeEvent(EventSubscription subscription)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(subscription.Name, out var old))
                {
                    return false;
                }

                var remaining = old.Remove(subscription, out _);
                var rest = remaining.Item1;
                if (!remaining.Item2)
                {
                    return false;
                }

                global::Evritra.VantageService.EventPump.EventPump.Instance.UnRegisterEvent(_name, old);
                if (rest == null || !rest.EventSubArgs.GetEventHashes().Any())
                {
                    _subscriptions.TryRemove(subscription.Name, out _);
                }
                else
                {
                    _subscriptions[subscription.Name] = rest;
                    global::Evritra.VantageService.EventPump.EventPump.Instance.RegisterEvent(_name, rest);
                }

                if (subscription.EventSubArgs is ScheduleSubArgs schedules)
                {
                    SchedulerEventSource.Instance.DeleteTask(schedules);
                }

                return true;
            }
        }

        public EventSubscription[] GetEventSubscriptions()
        {
            return _subscriptions.Values.ToArray();
        }

        public bool ShouldHandleEvent(Event ev)
        {
            var hashes = ev.GetEventHashes();
            return _subscriptions.Values.Any(s => s.EventSubArgs.GetEventHashes().Intersect(hashes).Any());
        }

        public void CleanSubscription()
        {
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions.Values)
                {
                    global::Evritra.VantageService.EventPump.EventPump.Instance.UnRegisterEvent(_name, subscription);
                }

                _subscriptions.Clear();
            }
        }
    }
}
