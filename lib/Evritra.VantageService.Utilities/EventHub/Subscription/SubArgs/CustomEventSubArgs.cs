using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// A subscription to every occurrence of an event by its name (events other than the scheduled ones).
    /// </summary>
    public class CustomEventSubArgs : EventSubArgs
    {
        public string EventName { get; set; }

        public override string[] GetEventHashes()
        {
            return new[] { EventName };
        }

        public override bool TryRemove(EventSubArgs other, out string[] removedItems)
        {
            removedItems = other is CustomEventSubArgs custom && custom.EventName == EventName ? new[] { EventName } : Array.Empty<string>();
            return removedItems.Length > 0;
        }

        public override void AddOrUpdate(EventSubArgs other)
        {
        }
    }
}
