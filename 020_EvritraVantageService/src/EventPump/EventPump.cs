/*
 * A singleton pump that takes events from any thread through FireEvent and delivers them to
 * subscribed agents, keyed by event hash, on two dedicated background threads. FireEvent queues
 * the event for the dispatch thread. The dispatch thread runs immediate (NoDelay) handlers inline.
 * If any normal handler exists, it also queues the event for the notify thread, which runs the
 * normal handlers. Both threads block until EventRegistered opens the registration gate, and the
 * notify thread also asks Silencer for permission before each delivery. Start can succeed only
 * once, because both Thread objects are built in the constructor and a Thread cannot be started
 * twice.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using GarneVel.ConfigService;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Vanara.PInvoke;

namespace Evritra.VantageService.EventPump
{
    public class EventPump
    {
        private static readonly Lazy<EventPump> InstanceLazy = new Lazy<EventPump>(() =>
        {
            return new EventPump();
        });

        /// <summary>
        /// Auto-reset signal that wakes the dispatch thread. Several Set calls before a wake
        /// collapse into one, which works only because the thread drains the whole queue on every
        /// wake.
        /// </summary>
        private readonly AutoResetEvent _hasIncomingEvent;
        private readonly AutoResetEvent _hasEvent;
        /// <summary>
        /// Manual-reset gate, so once EventRegistered sets it, every later Wait returns at once.
        /// </summary>
        private readonly ManualResetEventSlim _eventRegistered;
        private readonly ConcurrentQueue<Event> _incomingEventQueue;
        private readonly ConcurrentQueue<Event> _eventQueue;
        private readonly Thread _eventDispatchThread;
        private readonly Thread _eventNotifyThread;
        /// <summary>
        /// Maps an event hash to the subscribers whose handlers run directly on the dispatch
        /// thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, VantageEventHandlers> _immediateHandlersMap;
        /// <summary>
        /// Maps an event hash to the subscribers whose handlers run on the notify thread.
        /// HandleEvents uses it only to decide whether to queue the event.
        /// </summary>
        private readonly ConcurrentDictionary<string, VantageEventHandlers> _normalHandlersMap;

        public static EventPump Instance
        {
            get
            {
                return InstanceLazy.Value;
            }
        }

        /// <summary>
        /// Built in event providers
        /// </summary>
        private readonly IKnownEventSource[] _knownEventSources = new IKnownEventSource[]
        {
            ProcessMonitorEventSource.Instance,
            AppxDeploymentEventSource.Instance,
            NetworkEventSource.Instance,
            WlanEventSource.Instance
        };

        /// <summary>
        /// Cleared by Start and set by Stop. FireEvent reads it to drop new events, and both worker
        /// loops read it after draining their queues.
        /// </summary>
        private bool _stopped;

        private EventPump()
        {
            _immediateHandlersMap = new ConcurrentDictionary<string, VantageEventHandlers>();
            _normalHandlersMap = new ConcurrentDictionary<string, VantageEventHandlers>();

            _eventRegistered = new ManualResetEventSlim(false);
            _hasIncomingEvent = new AutoResetEvent(false);
            _hasEvent = new AutoResetEvent(false);
            _incomingEventQueue = new ConcurrentQueue<Event>();
            _eventQueue = new ConcurrentQueue<Event>();
            _eventDispatchThread = new Thread(EventDispatchThread)
            {
                IsBackground = true,
                Name = "EventDispatch",
                Priority = ThreadPriority.AboveNormal
            };
            _eventNotifyThread = new Thread(EventNotifyThread)
            {
                IsBackground = true,
                Name = "EventNotify",
                Priority = ThreadPriority.AboveNormal
            };
        }

        /// <summary>
        /// The event sources are started on their own background thread, so a slow source does not
        /// hold up the two pump threads.
        /// </summary>
        public void Start()
        {
            _stopped = false;

            // Start event sources one by one in async thread
            new Thread(() =>
            {
                foreach (var knownEventSource in _knownEventSources)
                {
                    try
                    {
                        knownEventSource.Start();
                    }
                    catch (Exception e)
                    {
                        // A source that throws is logged by message only, and the loop goes on to
                        // start the next one.
                        Logger.Error(e.Message);
                    }
                }
            })
            { IsBackground = true, Name = "EventSourceStart" }.Start();



            // The workers start at once but handle nothing until EventRegistered sets the gate
            // that HandleEvents waits on.
            _eventDispatchThread.Start();
            _eventNotifyThread.Start();
        }

        /// <summary>
        /// Sources are stopped first so no new events are produced. Each worker is then woken,
        /// drains what is left, sees _stopped and exits. Each Join gives up after 3 seconds, for
        /// example when the dispatch thread is still blocked on the registration gate.
        /// </summary>
        public void Stop()
        {
            foreach (var knownEventSource in _knownEventSources)
            {
                knownEventSource.Stop();
            }

            _stopped = true;
            _hasIncomingEvent.Set();
            _eventDispatchThread.Join(3000);
            // The notify thread is woken only after the dispatch thread has been joined, so events
            // the dispatch thread queued while draining are still delivered.
            _hasEvent.Set();
            _eventNotifyThread.Join(3000);

        }

        /// <summary>
        /// After Stop, events are silently dropped.
        /// </summary>
        public void FireEvent(Event oneEvent)
        {
            if (_stopped)
            {
                return;
            }

            // The event is enqueued before the signal is set, so the woken thread always finds it.
            _incomingEventQueue.Enqueue(oneEvent);
            _hasIncomingEvent.Set();
        }

        /// <summary>
        /// For each hash of the subscription's arguments, the subscriber name is added under that
        /// hash in the map chosen by NoDelay. The lock key joins the hash and the flag, for example
        /// "h1_True", so the same hash is locked separately in each map. This lock serialises the
        /// remove, modify and store steps for concurrent registrations.
        /// </summary>
        public void RegisterEvent(string name, EventSubscription subscription)
        {
            foreach (var hash in subscription.EventSubArgs.GetEventHashes())
            {
                var internalDictionary = subscription.NoDelay ? _immediateHandlersMap : _normalHandlersMap;
                lock (StringLocker.GetLockObject(string.Format("{0}_{1}", hash, subscription.NoDelay)))
                {
                    if (!internalDictionary.TryRemove(hash,out var pchr))
                    {
                        pchr = new VantageEventHandlers();
                    }
                    pchr.AddSubscriber(name,subscription.NotifyPolicy);
                    internalDictionary[hash] = pchr;
                }
            }
        }

        /// <summary>
        /// Mirrors RegisterEvent. If the hash has no entry, an empty handler set is created and
        /// stored, so the hash stays in the map; lookups skip it through Any().
        /// </summary>
        public void UnRegisterEvent(string name, EventSubscription subscription)
        {
            foreach (var hash in subscription.EventSubArgs.GetEventHashes())
            {
                var internalDictionary = subscription.NoDelay ? _immediateHandlersMap : _normalHandlersMap;
                lock (StringLocker.GetLockObject(string.Format("{0}_{1}", hash, subscription.NoDelay)))
                {
                    if (!internalDictionary.TryRemove(hash, out var pchr))
                    {
                        pchr = new VantageEventHandlers();
                    }
                    pchr.RemoveSubscriber(name, subscription.NotifyPolicy);
                    internalDictionary[hash] = pchr;
                }
            }
        }

        /// <summary>
        /// This method will block any execution inside all related handlers until all events related are registered
        /// </summary>
        public void GainExecutionPermission()
        {
            _eventRegistered.Wait();
            Silencer.Instance.GainPermission();
        }

        /// <summary>
        /// Opens the gate for both worker threads and for GainExecutionPermission, then logs both
        /// handler maps as JSON.
        /// </summary>
        public void EventRegistered()
        {
            _eventRegistered.Set();

            Logger.Info(_normalHandlersMap.ToIntentedJson());
            Logger.Info(_immediateHandlersMap.ToIntentedJson());
            Logger.Info("All events registered!");
        }

        private static void HandleEvent(Event oneEvent, VantageEventHandlers eventHandlers)
        {
            // True only when the power query succeeds and the AC line is not reported online. If
            // the query fails, the device is treated as plugged in; an unknown line status counts
            // as unplugged.
            var noPowerCord = Kernel32.GetSystemPowerStatus(out var status)
                              && status.ACLineStatus != Kernel32.AC_STATUS.AC_ONLINE;

            // Running-only agents get FireRunningOnlyEvent. Agents that cannot be resolved, or
            // whose ShouldHandle is not true, are skipped.
            foreach (var agentName in eventHandlers.GetRunningOnlyAgents(noPowerCord))
            {
                var agent = EventAgent.GetAgent(agentName);
                if (agent?.ShouldHandle(oneEvent) == true)
                {
                    agent.FireRunningOnlyEvent(oneEvent);
                }
            }

            // Launch-if-not-running agents are fired through FireEvent, with the same null and
            // ShouldHandle filtering.
            foreach (var agentName in eventHandlers.GetLaunchIfNotRunningAgents(noPowerCord))
            {
                var agent = EventAgent.GetAgent(agentName);
                if (agent?.ShouldHandle(oneEvent) == true)
                {
                    agent.FireEvent(oneEvent);
                }
            }
        }

        /// <summary>
        /// Runs on the dispatch thread.
        /// </summary>
        private void HandleEvents(Event oneEvent)
        {
            // This will block until all event subscriptions are registered
            _eventRegistered.Wait();
            // The event is queued at most once however many hashes have normal handlers. For
            // example, hashes A and B that both have normal handlers give one queue entry, and the
            // notify thread then walks A and B itself.
            var needNotify = false;
            foreach (var hash in oneEvent.GetEventHashes())
            {
                // Immediate handlers run inline, once for each matching hash, before the event
                // reaches the notify queue.
                if (_immediateHandlersMap.TryGetValue(hash, out var pchr) && pchr.Any())
                {
                    HandleEvent(oneEvent, pchr);
                }

                if (!needNotify && _normalHandlersMap.TryGetValue(hash, out var handler) && handler.Any())
                {
                    needNotify = true;
                }
            }

            if (needNotify)
            {
                _eventQueue.Enqueue(oneEvent);
                _hasEvent.Set();
            }
        }

        private void EventDispatchThread()
        {
            // WaitOne with no timeout always returns true, so the loop ends only through the
            // _stopped check after the queue is drained.
            while (_hasIncomingEvent.WaitOne())
            {
                while (_incomingEventQueue.TryDequeue(out var oneEvent))
                {
                    HandleEvents(oneEvent);
                }

                if (_stopped)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs normal handlers for each hash of each queued event, in queue order, on this thread
        /// only.
        /// </summary>
        private void EventNotifyThread()
        {
            while (_hasEvent.WaitOne())
            {
                while (_eventQueue.TryDequeue(out var oneEvent))
                {
                    foreach (var hash in oneEvent.GetEventHashes())
                    {
                        // GainExecutionPermission is called before every delivery, so a delivery
                        // can block here until registration completes and Silencer permits it.
                        if (_normalHandlersMap.TryGetValue(hash, out var handler) && handler.Any())
                        {
                            // The first time this method get called, may need some time to complete event providers initialization
                            GainExecutionPermission();
                            HandleEvent(oneEvent, handler);
                        }
                    }
                }

                if (_stopped)
                {
                    break;
                }
            }
        }
    }
}
