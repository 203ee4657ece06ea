using System.Threading.Tasks;
using VelleDex.ContractHandlers;

namespace VelleDex.EventHandler
{
    /// <summary>
    /// The event center's publish and subscribe surface.
    /// </summary>
    public interface IEventDispatcher
    {
        void Subscribe<TEvent>(IEventHandler<TEvent> handler) where TEvent : EventBase;

        void Unsubscribe<TEvent>(IEventHandler<TEvent> handler) where TEvent : EventBase;

        void Dispatch<TEvent>(TEvent eventData) where TEvent : EventBase;

        Task DispatchAsync<TEvent>(TEvent eventData) where TEvent : EventBase;
    }
}
