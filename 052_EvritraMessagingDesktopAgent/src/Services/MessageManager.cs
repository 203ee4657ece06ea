/*
 * Queues desktop and SLRecs messages and lets an async caller wait until a result is reported for
 * its message. Each Display method takes a one-slot semaphore, enqueues a QueuedMessage with a
 * zero-count handle and awaits that handle. SetResult or SLRecsSetResult finds the message by id,
 * stores the result and releases the handle, and the Display method's finally block dequeues the
 * head and returns its result. GetNextMessage and GetSLRecsNextMessage peek at the head without
 * removing it.
 */
using Evritra.Messaging.Desktop.Agent.Model;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Messaging.Desktop.Agent.Services
{
    public class MessageManager : IMessageManager
    {
        /// <summary>
        /// Coordinate access to shared message queue by utilizing thread-safe operations
        /// </summary>
        private ConcurrentQueue<QueuedMessage> _queue;

        /// <summary>
        /// Coordinate access to shared message queue by utilizing thread-safe operations
        /// </summary>
        private ConcurrentQueue<QueuedMessage> _slRecsQueue;

        private static readonly Lazy<MessageManager> Instance = new Lazy<MessageManager>(() => new MessageManager());

        public static MessageManager GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Gate with one slot: a second DisplayMessageAsync waits here until the first one's
        /// finally block releases it, so these methods keep at most one entry in _queue.
        /// </summary>
        SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

        SemaphoreSlim _semaphoreSlimSlRecs = new SemaphoreSlim(1);

        private MessageManager()
        {
            _queue = new ConcurrentQueue<QueuedMessage>();
            _slRecsQueue = new ConcurrentQueue<QueuedMessage>();
        }

        public async Task<DesktopResult> DisplayMessageAsync(DesktopMessage desktopMessage, CancellationToken cancelToken, string viewName)
        {
            DesktopResult result = null;
            QueuedMessage msg;

            try
            {
                await _semaphoreSlim.WaitAsync();

                // Starts at zero so the await below blocks until SetResult releases it; disposed
                // when this block ends.
                using (var handle = new SemaphoreSlim(0))
                {
                    msg = new QueuedMessage(desktopMessage, handle);
                    _queue.Enqueue(msg);

                    // The window opens on another thread, so this returns at once and the wait
                    // below is what holds the caller.
                    MessageDisplayViewRunner.GetInstance().ShowMessageWindow(viewName);

                    // Cancelling the token throws OperationCanceledException, which is logged
                    // below; the result then stays the preset DesktopResult with Unknown.
                    await handle.WaitAsync(cancelToken);
                }
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception while DisplayMessageAsync. ErrMsg: " + ex.Message);
            }
            finally
            {
                // Removes the head whether the wait ended by release, cancellation or error, so
                // the next caller's message becomes head; if nothing is dequeued, msg is null and
                // the method returns null.
                _queue.TryDequeue(out msg);

                result = msg?.Result;
                _semaphoreSlim.Release();
            }

            return result;
        }

        public async Task<DesktopResult> DisplaySLRecsMessageAsync(SLRecsMessage desktopMessage, CancellationToken cancelToken)
        {
            DesktopResult result = new DesktopResult();
            QueuedMessage msg;

            await _semaphoreSlimSlRecs.WaitAsync();

            try
            {
                using (var handle = new SemaphoreSlim(0))
                {
                    msg = new QueuedMessage(desktopMessage, handle);
                    _slRecsQueue.Enqueue(msg);

                    // This wait ends when SLRecsSetResult releases the handle or the token is
                    // cancelled.
                    await handle.WaitAsync(cancelToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "In outer exception");
            }
            finally
            {
                _slRecsQueue.TryDequeue(out msg);

                result = msg?.Result;
                _semaphoreSlimSlRecs.Release();
            }

            return result;
        }

        public DesktopMessage GetNextMessage()
        {
            // Peeks without removing; null when the queue is empty.
            var current = _queue.FirstOrDefault()?.Message;

            return current;
        }

        /// <summary>
        /// Gets next SLRecs message in a queue
        /// </summary>
        /// <returns></returns>
        public SLRecsMessage GetSLRecsNextMessage()
        {
            var current = _slRecsQueue.FirstOrDefault()?.SLRecsMessage;

            return current;
        }

        public void SetResult(Guid id, DesktopResult result)
        {
            // Routing depends on SLRecsSettingsAgent, not on which queue holds the id; an id
            // routed to the other queue finds no match and nothing happens.
            if (SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(id))
            {
                if (_slRecsQueue.FirstOrDefault()?.SLRecsMessage != null)
                {
                    var message = _slRecsQueue.FirstOrDefault(x => x.SLRecsMessage.Id == id);

                    if (message != null)
                    {
                        // Result is stored before the release so the awaiting Display method reads
                        // it in its finally block.
                        message.Result = result;

                        // Releases only from zero, so a repeated call for the same message cannot
                        // raise the count above one.
                        if(message.WaitHandle.CurrentCount == 0)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "Trying to release semaphore");
                            message.WaitHandle?.Release();
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Info, "Semaphore nothing to release");
                        }
                        
                    }
                }
            }
            else
            {
                if (_queue.FirstOrDefault()?.Message != null)
                {
                    var message = _queue.FirstOrDefault(x => x.Message.Id == id);

                    if (message != null)
                    {
                        message.Result = result;
                        // Unlike the SLRecs branch, this release has no CurrentCount check.
                        message.WaitHandle?.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Set result for SLRecs message
        /// </summary>
        /// <param name="id"></param>
        /// <param name="result"></param>
        public void SLRecsSetResult(Guid id, DesktopResult result)
        {
            // Same routing as SetResult; the only difference is that the SLRecs branch below
            // releases without checking CurrentCount.
            if (SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(id))
            {
                if (_slRecsQueue.FirstOrDefault()?.SLRecsMessage != null)
                {
                    var message = _slRecsQueue.FirstOrDefault(x => x.SLRecsMessage.Id == id);

                    if (message != null)
                    {
                        message.Result = result;
                        message.WaitHandle?.Release();
                    }
                }
            }
            else
            {
                if (_queue.FirstOrDefault()?.Message != null)
                {
                    var message = _queue.FirstOrDefault(x => x.Message.Id == id);

                    if (message != null)
                    {
                        message.Result = result;
                        message.WaitHandle?.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Holds exactly one of Message or SLRecsMessage, chosen by the constructor, plus the
        /// handle its Display method awaits.
        /// </summary>
        public class QueuedMessage
        {
            public QueuedMessage(DesktopMessage message, SemaphoreSlim waitHandle)
            {
                Message = message;
                WaitHandle = waitHandle;
                // Preset so a cancelled or failed wait returns a DesktopResult with Unknown rather
                // than null.
                Result = new DesktopResult();
            }

            public QueuedMessage(SLRecsMessage message, SemaphoreSlim waitHandle)
            {
                SLRecsMessage = message;
                WaitHandle = waitHandle;
                Result = new DesktopResult();
            }

            public DesktopMessage Message { get; }

            public SLRecsMessage SLRecsMessage { get; }

            public DesktopResult Result { get; set; }

            public SemaphoreSlim WaitHandle { get; }
        }
    }
}
