using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// The arguments of a subscription: which occurrences of its event it asks for, as hashes that events carry
    /// (<see cref="EventArgs.Event.GetEventHashes"/>); a subscription to the same event can be widened or narrowed.
    /// </summary>
    public abstract class EventSubArgs : Serialization<EventSubArgs>
    {
        public abstract string[] GetEventHashes();

        /// <summary>
        /// Takes away what <paramref name="other"/> names; true when something was taken (its hashes are given).
        /// </summary>
        public abstract bool TryRemove(EventSubArgs other, out string[] removedItems);

        public abstract void AddOrUpdate(EventSubArgs other);
    }
}
