/*
 * Routes events to subscribed handlers, keyed by the full name of the event type. Subscribe keeps
 * one list of handler entries per event type, sorted with the highest priority first. Dispatch
 * hands an event straight to each matching handler on a thread-pool task. DispatchAsync instead
 * puts the event in a bucketed priority queue, which one background thread, started by the private
 * constructor, drains. That thread checks application events against the notice policy and calls
 * each handler's public HandleAsync by reflection. Each handler list is locked while it is changed
 * or walked, so subscription changes and delivery for the same type exclude each other.
 */
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.ContractHandlers;
using VelleDex.Database;
using VelleDex.IssueManager;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelleDex.EventHandler
{
    /// <summary>
    /// Registry record holding a handler instance with the priority and ID read from it when it
    /// subscribed.
    /// </summary>
    internal class HandlerEntry
    {
        public int Priority { get; set; }
        public string HandlerId { get; set; }
        /// <summary>
        /// Stored as object so that one registry can hold handlers for any TEvent. Dispatch casts
        /// it back and ProcessEvent reflects on it.
        /// </summary>
        public object Handler { get; set; }
    }   
    
    public class EventCenter : IEventDispatcher
    {
        /// <summary>
        /// Taken only on the first-creation path of GetInstance.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// volatile so that a caller skipping the lock in GetInstance sees a fully constructed
        /// instance.
        /// </summary>
        private static volatile EventCenter _instance;
        /// <summary>
        /// Each list is ordered highest Priority first and is locked on its own reference, not on
        /// the dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<HandlerEntry>> _handlerRegistry = new ConcurrentDictionary<string, List<HandlerEntry>>();
        private readonly PriorityQueue<EventBase> _eventQueue = new PriorityQueue<EventBase>();
        private readonly Thread _processingThread;
        /// <summary>
        /// Cleared by Shutdown. Because of the dequeue timeout, the loop sees the change within
        /// about one second.
        /// </summary>
        private volatile bool _isRunning = true;
        private NoticePolicyRepository _noticepolicy_repo = NoticePolicyRepository.GetInstance();

        /// <summary>
        /// Building the singleton starts the draining thread. It is a background thread, so it does
        /// not keep the process alive.
        /// </summary>
        private EventCenter()
        {
            _processingThread = new Thread(ProcessEventQueue)
            {
                IsBackground = true,
                Name = "EventCenterProcessingThread"
            };
            _processingThread.Start();
        }

        /// <summary>
        /// The outer check skips the lock once an instance exists. The inner check stops two racing
        /// first callers from each building an instance and its thread.
        /// </summary>
        public static EventCenter GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new EventCenter();
                    }
                }
            }
            return _instance;
        }

        public void Subscribe<TEvent>(IEventHandler<TEvent> handler) where TEvent : EventBase
        {
            if (handler == null)
            {
                LogUtil.Logger.Warn("Cannot subscribe null handler");
                return;
            }

            string eventType = typeof(TEvent).FullName;
            // The first subscriber for a type creates a one-entry list. Later subscribers append
            // to the list and re-sort it under its lock, so a priority 5 handler runs before a
            // priority 2 one whatever the subscription order. List.Sort is unstable, so the order
            // among equal priorities is not fixed.
            _handlerRegistry.AddOrUpdate(
                eventType,
                new List<HandlerEntry> { CreateHandlerEntry(handler) },
                (key, existing) =>
                {
                    lock (existing)
                    {
                        existing.Add(CreateHandlerEntry(handler));
                        existing.Sort((a, b) => b.Priority.CompareTo(a.Priority));
                    }
                    return existing;
                });

            LogUtil.Logger.Info($"Handler '{handler.HandlerId}' subscribed to event type '{eventType}'");
        }

        public void Unsubscribe<TEvent>(IEventHandler<TEvent> handler) where TEvent : EventBase
        {
            if (handler == null) return;

            string eventType = typeof(TEvent).FullName;
            if (_handlerRegistry.TryGetValue(eventType, out var handlers))
            {
                lock (handlers)
                {
                    // Matches by reference and removes every entry for this instance, including
                    // duplicates from repeated Subscribe calls. An emptied list stays in the
                    // registry.
                    handlers.RemoveAll(entry => entry.Handler == handler);
                }
                LogUtil.Logger.Info($"Handler '{handler.HandlerId}' unsubscribed from event type '{eventType}'");
            }
        }

        public void Dispatch<TEvent>(TEvent eventData)
     where TEvent : EventBase
        {
            if (eventData == null)
            {
                LogUtil.Logger.Warn("Cannot dispatch null event");
                return;
            }

            LogUtil.Logger.Info($"Dispatching event '{eventData.EventName}' (ID: {eventData.EventId}) synchronously");

            // The lookup uses the static TEvent. An event passed as a base type therefore reaches
            // handlers of that base type, while ProcessEvent looks up the runtime type.
            string eventType = typeof(TEvent).FullName;
            if (_handlerRegistry.TryGetValue(eventType, out var handlers))
            {
                lock (handlers)
                {
                    foreach (var entry in handlers)
                    {
                        try
                        {
                            // Entries that are not IEventHandler<TEvent> are skipped without
                            // logging.
                            var handler = entry.Handler as IEventHandler<TEvent>;
                            if (handler != null)
                            {
                                LogUtil.Logger.Debug($"Invoking handler '{handler.HandlerId}' for event '{eventData.EventName}'");
                                // Handlers are started and not awaited, so Dispatch returns before
                                // they finish. Exceptions from HandleAsync stay in the returned
                                // task and do not reach the catch below.
                                Task.Run(() => handler.HandleAsync(eventData));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error($"Handler '{entry.HandlerId}' failed to process event '{eventData.EventName}': {ex.Message}");
                        }
                    }
                }
            }
        }

        public Task DispatchAsync<TEvent>(TEvent eventData) where TEvent : EventBase
        {
            if (eventData == null)
            {
                LogUtil.Logger.Warn("Cannot dispatch null event");
                return Task.CompletedTask;
            }

            LogUtil.Logger.Info($"Queueing event '{eventData.EventName}' (ID: {eventData.EventId}) for asynchronous processing");

            // The event's own Priority selects the bucket. PriorityQueue searches buckets 3 down
            // to 0.
            _eventQueue.Enqueue(eventData, eventData.Priority);

            return Task.CompletedTask; // Actual processing is done in ProcessEventQueue()
        }

        private void ProcessEventQueue()
        {
            while (_isRunning)
            {
                try
                {
                    // Returns null after one idle second, which lets the loop re-check _isRunning.
                    var eventData = _eventQueue.Dequeue(TimeSpan.FromSeconds(1));
                    if (eventData != null)
                    {
                        LogUtil.Logger.Info($"Processing queued event '{eventData.EventName}' (ID: {eventData.EventId})");
                        ProcessEvent(eventData);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps the draining thread alive after one event fails.
                    LogUtil.Logger.Error($"Error processing event queue: {ex.Message}");
                }
            }
        }

        private void ProcessEvent(EventBase eventData)
        {
            // Application events are dropped, and all issue detections cancelled, when the generic
            // application notice policy has NotifyLevel 0. When no policy is found, the event is
            // processed normally.
            if (eventData.EventType == EventBase.EventTypes.APP_EVENT_TYPE)
            {
                var notice = _noticepolicy_repo.Get(ContractConstants.NoticeCategory_Applications, ContractConstants.GenericNoticeItemName);
                if(notice != null && notice.NotifyLevel == 0)
                {
                    LogUtil.Logger.Info($"Event '{eventData.EventName}' for application is disabled in notice policy. Skipping processing.");
                    IssueDetectManager.GetInstance().CancelAllDetections();
                    return;
                }
            }
            // Uses the runtime type, so only handlers subscribed with that exact type are found.
            string eventType = eventData.GetType().FullName;
            if (_handlerRegistry.TryGetValue(eventType, out var handlers))
            {
                lock (handlers)
                {
                    var handlerCount = 0;
                    foreach (var entry in handlers)
                    {
                        try
                        {
                            LogUtil.Logger.Debug($"Invoking async handler '{entry.HandlerId}' for event '{eventData.EventName}'");
                            var handler = entry.Handler;
                            var handlerType = handler.GetType();
                            // Finds HandleAsync by name. If the handler type has more than one
                            // public HandleAsync, GetMethod throws AmbiguousMatchException, which
                            // the catch below logs.
                            var handleAsyncMethod = handlerType.GetMethod("HandleAsync",
                                BindingFlags.Public | BindingFlags.Instance);

                            if (handleAsyncMethod != null)
                            {
                                // The invocation runs on a pool task whose result and exceptions
                                // are not observed here.
                                Task.Run(() => handleAsyncMethod.Invoke(handler, new object[] { eventData }));
                            }
                            // Counts every entry reached, including those without a HandleAsync
                            // method.
                            handlerCount++;
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Error($"Handler failed to process event: {ex.Message}");
                        }
                    }
                    LogUtil.Logger.Info($"Event '{eventData.EventName}' processed by {handlerCount} handlers");
                }
            }
        }

        private HandlerEntry CreateHandlerEntry<TEvent>(IEventHandler<TEvent> handler)
            where TEvent : EventBase
        {
            return new HandlerEntry
            {
                Priority = handler.Priority,
                HandlerId = handler.HandlerId,
                Handler = handler
            };
        }

        public void Shutdown()
        {
            LogUtil.Logger.Info("Shutting down EventCenter");
            // Waits at most five seconds for the loop to finish its current dequeue. Handler tasks
            // already started are not waited for.
            _isRunning = false;
            _processingThread.Join(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// One FIFO queue per priority value, plus a semaphore whose count tracks items enqueued and
    /// not yet claimed by Dequeue.
    /// </summary>
    internal class PriorityQueue<T>
    {
        private readonly ConcurrentDictionary<int, Queue<T>> _queues = new ConcurrentDictionary<int, Queue<T>>();
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0);

        public void Enqueue(T item, int priority)
        {
            var queue = _queues.GetOrAdd(priority, _ => new Queue<T>());
            lock (queue)
            {
                queue.Enqueue(item);
            }
            // Released only after the item is in its queue, so a Dequeue woken by it can find the
            // item.
            _semaphore.Release();
        }

        public T Dequeue(TimeSpan timeout)
        {
            // Returns default, which is null for events, when nothing is enqueued within the
            // timeout.
            if (!_semaphore.Wait(timeout))
                return default;

            // Process in descending priority order
            for (int priority = 3; priority >= 0; priority--)
            {
                // For example, with items waiting at priorities 1 and 3, the priority 3 item comes
                // out first. Within one bucket, items leave in arrival order.
                if (_queues.TryGetValue(priority, out var queue))
                {
                    lock (queue)
                    {
                        if (queue.Count > 0)
                        {
                            var item = queue.Dequeue();
                            return item;
                        }
                    }
                }
            }

            return default;
        }
    }
}
