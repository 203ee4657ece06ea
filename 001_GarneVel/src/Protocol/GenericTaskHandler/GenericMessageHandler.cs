/*
 * Forwards activation arguments from a toast click or a protocol launch to a messaging service
 * over RpcClient. HandleForegroundRequest picks the argument according to the activation kind.
 * When one is found, ForwardToGenericMessaging wraps it in a JSON request for the
 * SystemManagement.Messaging contract with the Forward-MessageInvocation command. Success means
 * only that a non-blank reply came back, and every exception is logged and turned into false.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using GarneVel.Protocol.Protocol;
using RpcClient = GarneVel.RpcClient;
using Windows.ApplicationModel.Activation;
using Evritra.VantageService.Utilities;

namespace GarneVel.Protocol.GenericTaskHandler
{
    /// <summary>
    /// Handle generic message from UWP client for background task scenario (user clicks on Toast notification)
    /// </summary>
    internal sealed class GenericMessageHandler
    {
        private const string NotificationInvokedContractName = "SystemManagement.Messaging";
        private const string NotificationInvocationCommandName = "Forward-MessageInvocation";

        private GenericMessageHandler()
        { }

        /// <summary>
        /// Returns singleton instance of GenericMessageHandler
        /// </summary>
        /// <returns></returns>
        public static GenericMessageHandler GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Handle notification - forward notification to System.Message which will route the message to corresponding plugin.
        /// </summary>
        /// <param name="activatedArgs"></param>
        /// <returns></returns>
        public bool HandleForegroundRequest(VantageActivationArgs activatedArgs)
        {
            // Stays false for other activation kinds, an empty argument, a blank reply or any
            // exception.
            var isPluginMessageSent = false;

            try
            {
                string argument = string.Empty;

                switch (activatedArgs.Kind)
                {
                    case ActivationKind.Protocol:
                        // For protocol launches the whole query string, including its leading '?',
                        // is forwarded, but only if it contains "notificationId" in any letter
                        // case; "?notificationId=5&x=1" is sent exactly as it is. A null Uri
                        // leaves the argument empty.
                        var uriQuery = activatedArgs.Uri?.Query;
                        if (!string.IsNullOrWhiteSpace(uriQuery)
                            && uriQuery.Contains("notificationId", StringComparison.OrdinalIgnoreCase))
                        {
                            argument = uriQuery;
                        }
                        break;

                    case ActivationKind.ToastNotification:
                        // Toast activations forward their argument unchanged, whatever it
                        // contains.
                        argument = activatedArgs.Argument;
                        break;

                    default:
                        // no operation needed
                        break;
                }

                if (!string.IsNullOrEmpty(argument))
                {
                    isPluginMessageSent = ForwardToGenericMessaging(argument);
                }
            }
            catch (Exception reqException)
            {
                LogUtil.Logger.Info($"Exception while HandleForegroundRequest. Message: {reqException.Message}");
            }

            return isPluginMessageSent;
        }

        /// <summary>
        /// Forward notification body to System.Messaging which will route notification to corresponding plugin
        /// </summary>
        /// <param name="argument">The argument to send to System.Messaging</param>
        /// <returns></returns>
        public static bool ForwardToGenericMessaging(string argument)
        {
            bool success = false;
            try
            {
                var request = PrepareNotificationInvokedRequest(argument);
                // A new client with the same fixed identifier string is created for each call.
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var response = rpcClient.MakeRequest(request);
                // Any non-blank reply counts as success; its content is only logged.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    success = true;
                }

                LogUtil.Logger.Info($"SendGenericMessagingPluginRequest response: {response}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"GenericMessageHandler: Exception while making plugin request. Type: {ex.GetType().FullName}, Message: {ex.Message}, Arg: {argument}");
            }

            return success;
        }

        private static string PrepareNotificationInvokedRequest(string argument)
        {
            var escapedArgument = (argument ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\u0027");
            var request = new
            {
                contract = NotificationInvokedContractName,
                command = NotificationInvocationCommandName,
                payload = $"{{'arguments':'{escapedArgument}'}}"
            };
            return JsonSerializer.Serialize(request, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        /// <summary>
        /// Lazy uses its default thread-safe mode, so concurrent first calls to GetInstance get the
        /// same instance.
        /// </summary>
        private static readonly Lazy<GenericMessageHandler> Instance = new Lazy<GenericMessageHandler>(() => { return new GenericMessageHandler(); });
    }
}
