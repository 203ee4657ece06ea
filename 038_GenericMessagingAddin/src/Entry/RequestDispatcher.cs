using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;

namespace GenericMessagingAddin.Entry
{
    public delegate Task<Response> CommandHandler(Request request, Action<Response> progressCallback, CancellationToken cancellationToken);

    /// <summary>
    /// Contracts SystemManagement.Messaging and NotificationCenter. Where a command has a version 1 and a version 2
    /// handler, a payload naming its "version" goes to the second.
    /// </summary>
    public static class RequestDispatcher
    {
        private static RequestResponder Responder => RequestResponder.GetInstance();

        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    "SystemManagement.Messaging",
                    new Dictionary<string, CommandHandler>
                    {
                        { "Popup-Message", (r, p, c) => Responder.PopupMessageAsync(r.CallerPid, r.Payload, p) },
                        { "Trigger-Message", (r, p, c) => Responder.TriggerMessageAsyncEx(r.Payload, p, c) },
                        { "Dismiss-Message", (r, p, c) => Task.FromResult(Responder.DismissMessage(r.Payload, p, c)) },
                        { "Queue-Message", (r, p, c) => Responder.QueueMessageAsync(r.Payload, p, c) },
                        { "Forward-MessageInvocation", (r, p, c) => Responder.NotificationInvokedAsync(r.Payload, p, c) },
                        { "Get-MessagingPreference", (r, p, c) => Responder.GetMessagingPreferenceAsync(r.Payload, p, c) },
                        { "Set-MessagingPreference", (r, p, c) => Responder.SetMessagingPreferenceAsync(r.Payload, p, c) },
                        { "GetOobeQuietPeriodToastLimitState", (r, p, c) => Task.FromResult(Responder.GetOobeQuietPeriodToastLimitState(r.Payload, p, c)) },
                        { "SetOobeQuietPeriodToastLimitState", (r, p, c) => Task.FromResult(Responder.SetOobeQuietPeriodToastLimitState(r.Payload, p, c)) },
                    }
                },
                {
                    "NotificationCenter",
                    new Dictionary<string, CommandHandler>
                    {
                        { "Add-Notification", (r, p, c) => Task.FromResult(Responder.AddNotification(r.Payload, p, c)) },
                        { "Add-CMSNotification", (r, p, c) => Responder.AddCMSNotificationAsync(r.Payload, p, c) },
                        { "Get-Notifications", (r, p, c) => Task.FromResult(HasVersion(r.Payload) ? Responder.GetNotificationEx(r.Payload, p, c) : Responder.GetNotification(r.Payload, p, c)) },
                        { "Get-SingleNotificationEx", (r, p, c) => Task.FromResult(Responder.GetSingleNotification(r.Payload, p, c)) },
                        { "Delete-Notification", (r, p, c) => HasVersion(r.Payload) ? Responder.DeleteNotificationAsyncEx(r.Payload, p, c) : Task.FromResult(Responder.DeleteNotification(r.Payload, p, c)) },
                        { "Read-Notification", (r, p, c) => HasVersion(r.Payload) ? Responder.ReadNotificationAsyncEx(r.Payload, p, c) : Task.FromResult(Responder.ReadNotification(r.Payload, p, c)) },
                        { "Get-State", (r, p, c) => Task.FromResult(HasVersion(r.Payload) ? Responder.GetStateCommandEx(r.Payload, p, c) : Responder.GetStateCommand(r.Payload, p, c)) },
                        { "Set-State", (r, p, c) => HasVersion(r.Payload) ? Responder.SetStateCommandAsyncEx(r.Payload, p, c) : Responder.SetStateCommandAsync(r.Payload, p, c) },
                    }
                },
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (req.Contract != null && req.Command != null && ContractHandlerMap.TryGetValue(req.Contract, out var commands) && commands.TryGetValue(req.Command, out var handler))
                {
                    using (var cancel = new CancellationTokenSource())
                    {
                        var registration = req.CancelEventHandle == null ? null
                            : ThreadPool.RegisterWaitForSingleObject(req.CancelEventHandle, (s, t) => cancel.Cancel(), null, Timeout.Infinite, true);
                        try
                        {
                            return Task.Run(() => handler(req, progressCallback, cancel.Token)).GetAwaiter().GetResult();
                        }
                        finally
                        {
                            registration?.Unregister(null);
                        }
                    }
                }

                return new Response { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Unknown };
            }
            catch (Exception ex)
            {
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        private static bool HasVersion(string payload)
        {
            try
            {
                return JToken.Parse(payload ?? string.Empty) is JObject json && json.GetValue("version", StringComparison.OrdinalIgnoreCase) != null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }
    }
}
