using System.Threading.Tasks;
using VelleDex.ContractHandlers;

namespace VelleDex.EventHandler
{
    /// <summary>
    /// A subscriber of the event center for events of type TEvent; handlers of higher Priority run first.
    /// </summary>
    public interface IEventHandler<TEvent> where TEvent : EventBase
    {
        int Priority { get; }

        string HandlerId { get; }

        Task HandleAsync(TEvent eventData);
    }
}
