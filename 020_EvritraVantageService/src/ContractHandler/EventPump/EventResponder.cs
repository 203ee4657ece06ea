using System;
using System.Collections.Concurrent;
using System.Threading;
using Evritra.VantageService.Addin;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;

namespace Evritra.VantageService.ContractHandler.EventPump
{
    /// <summary>
    /// Contract GarneVel.EventHub: a caller (an addin host by its addin's name, any other process by its id)
    /// registers or drops event subscriptions ("RegisterEvent", "UnRegisterEvent" with an EventSubscription),
    /// fires an event to the subscribers ("FireEvent" with an Event), or listens ("Listen"): the events its
    /// subscriptions reach come to it as progress replies until it stops answering them.
    /// </summary>
    internal static class EventResponder
    {
        private static readonly TimeSpan HeartBeatInterval = TimeSpan.FromSeconds(2);

        public static Response HandleCommand(string command, string payload, uint callerPid, Func<RpcCallbackResult> heartBeat)
        {
            var subscriber = AddinHostManager.GetAddinNameByPid(callerPid) ?? callerPid.ToString();
            switch (command)
            {
                case "RegisterEvent":
                    return Result(EventAgent.GetAgent(subscriber).RegisterEvent(EventSubscription.FromJson(payload)), command);
                case "UnRegisterEvent":
                    return Result(EventAgent.GetAgent(subscriber).UnRegisterEvent(EventSubscription.FromJson(payload)), command);
                case "FireEvent":
                    global::Evritra.VantageService.EventPump.EventPump.Instance.FireEvent(Event.FromJson(payload));
                    return new Response { Type = ResponseType.Final };
                case "Listen":
                    Listen(EventAgent.GetAgent(subscriber), heartBeat);
                    return new Response { Type = ResponseType.Final };
                default:
                    return new Response { ErrorCode = 404, ErrorDesc = $"GarneVel.EventHub has no command {command}", Type = ResponseType.Final };
            }
        }

        private static Response Result(bool done, string command)
        {
            return done
                ? new Response { Type = ResponseType.Final }
                : new Response { ErrorCode = 400, ErrorDesc = command + " failed", Type = ResponseType.Final };
        }

        private static void Listen(EventAgent agent, Func<RpcCallbackResult> heartBeat)
        {
            var events = new BlockingCollection<Event>();
            EventHandler<Event> onEvent = (sender, ev) => events.Add(ev);
            agent.EventFired += onEvent;
            try
            {
                while (true)
                {
                    var alive = events.TryTake(out var ev, HeartBeatInterval)
                        ? RpcServer.ReportProgress(new Response { Type = ResponseType.Stage, Payload = ev.ToJson() }.ToJson())
                        : heartBeat();
                    if (alive != RpcCallbackResult.Success)
                    {
                        return;
                    }
                }
            }
            finally
            {
                agent.EventFired -= onEvent;
            }
        }
    }
}
