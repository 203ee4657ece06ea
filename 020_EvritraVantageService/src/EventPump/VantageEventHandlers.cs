using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.Subscription;

namespace Evritra.VantageService.EventPump
{
    /// <summary>
    /// The subscribers of one event hash with how each wants it: whether a subscriber whose host is not running is
    /// started for it (Default), or only running subscribers get it (RunningOnly), or the latter only on battery.
    /// </summary>
    public class VantageEventHandlers
    {
        private readonly Dictionary<string, AgentNotifyPolicy> _subscribers = new Dictionary<string, AgentNotifyPolicy>();

        public void AddSubscriber(string name, AgentNotifyPolicy policy)
        {
            lock (_subscribers)
            {
                _subscribers[name] = policy;
            }
        }

        public void RemoveSubscriber(string name, AgentNotifyPolicy policy)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(name);
            }
        }

        public bool Any()
        {
            lock (_subscribers)
            {
                return _subscribers.Count > 0;
            }
        }

        public string[] GetRunningOnlyAgents(bool onBattery)
        {
            return Select(policy => !LaunchIfNotRunning(policy, onBattery));
        }

        public string[] GetLaunchIfNotRunningAgents(bool onBattery)
        {
            return Select(policy => LaunchIfNotRunning(policy, onBattery));
        }

        private static bool LaunchIfNotRunning(AgentNotifyPolicy policy, bool onBattery)
        {
            return policy == AgentNotifyPolicy.Default || (policy == AgentNotifyPolicy.RunningOnlyOnBattery && !onBattery);
        }

        private string[] Select(System.Func<AgentNotifyPolicy, bool> wanted)
        {
            lock (_subscribers)
            {
                return _subscribers.Where(s => wanted(s.Value)).Select(s => s.Key).ToArray();
            }
        }
    }
}
