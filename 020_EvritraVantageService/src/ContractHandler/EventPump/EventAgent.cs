/*
 * Keeps one event agent per subscriber name in a static registry and picks the agent type from the
 * name. The literal this maps to InServiceEventAgent.Instance, names ending in Addin map to
 * AddinEventAgent, and anything else gets a plain EventAgent. Each agent owns an
 * EventSubscriptionManager that decides which events it handles, and by default it delivers events
 * through its EventFired event. A name that parses as an integer is treated as a process id, and
 * the agent is removed, stripped of handlers and cleared of subscriptions when that process exits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    internal class EventAgent
    {
        /// <summary>
        /// Registry keyed by subscriber name; GetAgent adds entries and RemoveAgent takes them out,
        /// both inside the lock StringLocker returns for that name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EventAgent> Agents =
            new ConcurrentDictionary<string, EventAgent>();

        private readonly EventSubscriptionManager _eventSubManager;

        protected EventAgent(string name)
        {
            this._eventSubManager = new EventSubscriptionManager(name);
            // Example: a subscriber named 4242 starts watching process 4242, while a name such as
            // SampleAddin does not parse and gets no watcher.
            if (int.TryParse(name, out var pid))
            {
                MonitorProcessExit(name, pid);
            }
        }

        public event EventHandler<Event> EventFired;

        public static void RemoveAgent(string subscriber)
        {
            lock (StringLocker.GetLockObject(subscriber))
            {
                if (Agents.TryRemove(subscriber, out var agent))
                {
                    agent.Destroy();
                }
            }
        }

        /// <summary>
        /// Reuses a registered agent or creates and registers a new one. The Addin suffix test is
        /// case-sensitive and culture-invariant, so a name ending in addin becomes a plain
        /// EventAgent. A new agent is not initialized here.
        /// </summary>
        public static EventAgent GetAgent(string subscriber)
        {
            EventAgent builder;
            lock (StringLocker.GetLockObject(subscriber))
            {
                if (Agents.TryGetValue(subscriber, out var eventAgent))
                {
                    builder = eventAgent;
                }
                else
                {
                    if (subscriber.Equals("this"))
                    {
                        builder = InServiceEventAgent.Instance;
                    }
                    else if (subscriber.EndsWith("Addin", StringComparison.InvariantCulture))
                    {
                        builder = new AddinEventAgent(subscriber);
                    }
                    else
                    {
                        builder = new EventAgent(subscriber);
                    }

                    Agents[subscriber] = builder;
                }
            }

            return builder;
        }

        public static DateTime GetNextRunTime(string taskName)
        {
            return Evritra.VantageService.EventPump.KnownEventSource.SchedulerEventSource.Instance.GetNextRuntime(taskName);
        }

        // Send fake events to trigger subscriber to synchronize status
        public void SimulateSessionChangeEvents()
        {
            // Runs on the thread pool and returns at once; any exception is dropped.
            _ = System.Threading.Tasks.Task.Run(() =>
{
    try
    {
        // Uses SessionId 1 with a Logon trigger. The same instance is sent first under the
        // undelayed name and then, after FireEvent returns, renamed for the regular session-change
        // event.
        var eventRaw = new Event
                       {
                           Name = "UndelayedSessionChangeEvent",
                           EventArgs = new SessionChangeEventArgs
                                       {
                                           Trigger = SessionChangeTrigger.Logon,
                                           SessionId = 1
                                       }.ToJson()
                       };
        this.FireEvent(eventRaw);
        eventRaw.Name = "SessionChangeEvent";
        this.FireEvent(eventRaw);
    }
    catch (Exception)
    {
        //Ignore any failures
    }
});
        }

        public virtual void InitializeEventSubscription(bool simulateLogon)
        {
            //Initialize the configuration from manifest
        }

        /// <summary>
        /// Calls the virtual FireEvent, so a subclass that overrides only FireEvent still receives
        /// running-only events.
        /// </summary>
        public virtual void FireRunningOnlyEvent(Event ev)
        {
            this.FireEvent(ev);
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, and the return value is always 0.
        /// </summary>
        public virtual int FireEvent(Event ev)
        {
            this.EventFired?.Invoke(this, ev);
            return 0;
        }

        /// <summary>
        /// Errors from the subscription manager are logged and reported as false rather than
        /// thrown.
        /// </summary>
        public virtual bool RegisterEvent(EventSubscription eventSubscription)
        {
            try
            {
                return this._eventSubManager.SubScribeEvent(eventSubscription);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        public virtual bool UnRegisterEvent(EventSubscription eventSubscription)
        {
            try
            {
                return this._eventSubManager.UnSubscribeEvent(eventSubscription);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Wraps the manager's current subscriptions in the type that AddinEventAgent serializes to
        /// its XML store.
        /// </summary>
        public FullEventSubscrition GetFullEventSubscription()
        {
            return new FullEventSubscrition { EventSubscriptions = this._eventSubManager.GetEventSubscriptions() };
        }

        public bool ShouldHandle(Event ev)
        {
            return this._eventSubManager.ShouldHandleEvent(ev);
        }

        protected void CleanSubscription()
        {
            this._eventSubManager.CleanSubscription();
        }

        protected virtual void CleanupOnExit()
        {
            try
            {
                this.CleanSubscription();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// A process that cannot be found or opened throws, which is logged; the agent then stays
        /// registered until RemoveAgent is called explicitly.
        /// </summary>
        private static void MonitorProcessExit(string name, int pid)
        {
            try
            {
                var process = Process.GetProcessById(pid);
                process.EnableRaisingEvents = true;
                process.Exited += OnProcessExit;

                // The handler unsubscribes itself and disposes the Process object before removing
                // the agent, so the exit is handled once and the process handle is released.
                void OnProcessExit(object sender, EventArgs args)
                {
                    using (var p = (Process)sender)
                    {
                        p.Exited -= OnProcessExit;
                        RemoveAgent(name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Dropping every EventFired handler first stops deliveries before CleanupOnExit clears the
        /// subscriptions.
        /// </summary>
        private void Destroy()
        {
            //Clear subscription on exit
            this.EventFired = null;
            this.CleanupOnExit();
        }
    }
}
