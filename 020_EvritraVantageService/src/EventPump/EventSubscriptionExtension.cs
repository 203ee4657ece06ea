/*
 * Subtracts one event subscription from another, or merges two, by changing the old subscription's
 * argument object and building a new EventSubscription from it. The new subscription keeps the old
 * name, NotifyPolicy, AdoptedNotifyPolicy and NoDelay, and stores the changed arguments as JSON
 * serialised with their runtime type.
 */
using System;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.EventPump
{
    internal static class EventSubscriptionExtension
    {
        /// <summary>
        /// Returns the rebuilt subscription, or null, together with whether anything was removed.
        /// It returns (null, false) when the old subscription has no arguments, and (null, true)
        /// when custom arguments lost any item.
        /// </summary>
        public static Tuple<EventSubscription, bool> Remove(this EventSubscription old, EventSubscription toRemove, out string[] removedItems)
        {
            if (old?.EventSubArgs == null)
            {
                removedItems = Array.Empty<string>();
                return new Tuple<EventSubscription, bool>(null, false);
            }
            var eventSubArgs = old.EventSubArgs;
            bool result = eventSubArgs.TryRemove(toRemove.EventSubArgs, out removedItems);
            // For custom arguments, any successful removal drops the whole subscription instead of
            // rebuilding it.
            if (result && eventSubArgs is CustomEventSubArgs)
            {
                return new Tuple<EventSubscription, bool>(null, true);
            }
            return new Tuple<EventSubscription, bool>(new EventSubscription
            {
                Name = old.Name,
                AdoptedNotifyPolicy = old.AdoptedNotifyPolicy,
                NoDelay = old.NoDelay,
                NotifyPolicy = old.NotifyPolicy,
                SubscriptionArgsJson = eventSubArgs.ToJson(eventSubArgs.GetType())
            }, result);
        }

        /// <summary>
        /// If the old subscription has no arguments, toMerge is returned unchanged. Otherwise
        /// toMerge's arguments are added or updated into the old ones before the new subscription
        /// is built.
        /// </summary>
        public static EventSubscription Merge(this EventSubscription old, EventSubscription toMerge)
        {
            if (old?.EventSubArgs == null)
            {
                return toMerge;
            }

            var oldSubArgs = old.EventSubArgs;
            oldSubArgs.AddOrUpdate(toMerge.EventSubArgs);

            return new EventSubscription
            {
                AdoptedNotifyPolicy = old.AdoptedNotifyPolicy,
                NoDelay = old.NoDelay,
                NotifyPolicy = old.NotifyPolicy,
                Name = old.Name,
                SubscriptionArgsJson = oldSubArgs.ToJson(oldSubArgs.GetType())
            };
        }
    }
}
