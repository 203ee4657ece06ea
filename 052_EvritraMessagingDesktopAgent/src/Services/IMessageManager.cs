using Evritra.Messaging.Desktop.Agent.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Messaging.Desktop.Agent.Services
{
    /// <summary>
    /// The contract between the agent and the display side. A display call waits until the UI
    /// reports back through a result method with the message id.
    /// </summary>
    public interface IMessageManager
    {
        /// <summary>
        /// (Awaitable) desktop message interface
        /// </summary>
        /// <param name="desktopMessage">Local Gateway express service message adapted to desktop display</param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        Task<DesktopResult> DisplayMessageAsync(DesktopMessage desktopMessage, CancellationToken cancelToken, string viewName);

        /// <summary>
        /// Get next message on a queue
        /// </summary>
        DesktopMessage GetNextMessage();
        /// <summary>
        /// Peeks at the recommendations queue without removing anything, and returns null when it
        /// is empty.
        /// </summary>
        SLRecsMessage GetSLRecsNextMessage();


        /// <summary>
        /// Set message display result
        /// </summary>
        /// <param name="id">Id of a message</param>
        /// <param name="result">Message result</param>
        void SetResult(Guid id, DesktopResult result);

        /// <summary>
        /// Set SLRecs message display result
        /// </summary>
        /// <param name="id">ID of a message</param>
        /// <param name="result">SLRecs messgae result</param>
        void SLRecsSetResult(Guid id, DesktopResult result);
    }
}
