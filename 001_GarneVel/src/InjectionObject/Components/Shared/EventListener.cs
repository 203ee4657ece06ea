/*
 * Keeps script callbacks for each event name and invokes them through COM when the event is
 * dispatched. Names are lowercased, so adding, removing and dispatching ignore case. Each name's
 * list is guarded by a named lock from StringUtil.StringLocker, keyed on the concrete type and the
 * name. Adding and removing run on background tasks and return at once, so a dispatch right after
 * AddEventListener may not yet see the new callback.
 */
using GarneVel.Utilities.COM;
using Evritra.VantageService.Utilities;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components.Shared
{
    [ComVisibleAttribute(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class EventListener
    {
        /// <summary>
        /// The dictionary protects only its own map. Every read or change of a name's List is done
        /// while holding that name's lock.
        /// </summary>
        protected ConcurrentDictionary<string, List<object>> Listener =
            new ConcurrentDictionary<string, List<object>>();

        internal EventListener()
        {
        }

        public void AddEventListener(string eventName, object callback)
        {
            Task.Run(() =>
            {
                var eventnameInLowerCase = eventName.ToLowerInvariant();

                // Including GetType().FullName in the key gives each subclass its own lock for the
                // same event name.
                lock (StringUtil.StringLocker.GetLockObject($"{GetType().FullName}-{eventnameInLowerCase}"))
                {
                    if (!Listener.TryGetValue(eventnameInLowerCase, out var list1))
                    {
                        Listener[eventnameInLowerCase] = new List<object> { callback };
                    }
                    else if (!list1.Contains(callback))
                    {
                        list1.Add(callback);
                    }
                }
            });
        }

        public void RemoveEventListener(string eventName, object callback)
        {
            Task.Run(() =>
            {
                var eventnameInLowerCase = eventName.ToLowerInvariant();
                lock (StringUtil.StringLocker.GetLockObject($"{GetType().FullName}-{eventnameInLowerCase}"))
                {
                    if (Listener.TryGetValue(eventnameInLowerCase, out var list1) && list1.Contains(callback))
                    {
                        list1.Remove(callback);
                    }
                }
            });
        }

        /// <summary>
        /// A sender that is not a string dispatches nothing. Callbacks whose invocation returns
        /// non-zero are collected, and if removeIfFailed is set they are removed after the loop,
        /// because removing inside List.ForEach would throw.
        /// </summary>
        internal void DispatchEvent(object sender, object status, bool removeIfFailed = true)
        {
            if (sender is string eventName)
            {
                var eventnameInLowerCase = eventName.ToLowerInvariant();
                lock (StringUtil.StringLocker.GetLockObject($"{GetType().FullName}-{eventnameInLowerCase}"))
                {
                    if (Listener.TryGetValue(eventnameInLowerCase, out var list))
                    {
                        var toRemove = new List<object>();
                        list.ForEach(listener =>
                        {
                            if (COMHelper.InvokeJsCallBack(listener, status) != 0)
                            {
                                LogUtil.Logger.Error($"Erorr in event callback {eventName}");
                                if (removeIfFailed)
                                {
                                    toRemove.Add(listener);
                                    LogUtil.Logger.Error($"Will remove the listener {eventName}");
                                }
                            }
                        });

                        toRemove.ForEach(item => { list.Remove(item); });
                    }
                }
            }
        }

        internal void DispatchEvent(object sender, object status) => this.DispatchEvent(sender, status, removeIfFailed: true);
    }
}
