/*
 * Routes protocol activations to a launch destination. A single shared instance notifies
 * subscribers of protocol URIs, records the launch type and path in the startup info, and passes
 * the activation to the generic message handler. It then asks each registered handler in turn for
 * a target URL, launching the configured root route when none claims the URI.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web;
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.Protocol.ToastNotification;
using GarneVel.InjectionObject;
using System.Windows;
using GarneVel.Utilities;
using GarneVel.InjectionObject.Components;

namespace GarneVel.Protocol.Protocol
{
    public sealed class ProtocolManager
    {
        private static readonly ProtocolManager Instance = new ProtocolManager();

        private readonly List<IProtocolHandler> _handlerList;

        public Action<Uri> OnProtocolReceived;

        private ProtocolManager()
        {
            _handlerList = new List<IProtocolHandler>
            {
                new NormalHandler()
            };
        }

        public static ProtocolManager GetInstance()
        {
            return Instance;
        }

        public async Task<bool> HandleProtocolAsync(VantageActivationArgs args)
        {
            if (args.Kind == Windows.ApplicationModel.Activation.ActivationKind.Protocol)
            {
                OnProtocolReceived?.Invoke(args.Uri);
            }
            VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Protocol.ToString();
            // This is null when the activation carries no URI.
            VantageAPI.Instance.StartUpInfo.LaunchParms = args.Uri?.PathAndQuery;

            GenericTaskHandler.GenericMessageHandler.GetInstance().HandleForegroundRequest(args);

            var targetUrl = GetTargetUrl(args.Uri);
            return await DependencyAgent.HandleLaunchAsync(string.IsNullOrEmpty(targetUrl) ? ConfigAgent.RouteRoot : targetUrl);

        }

        private string GetTargetUrl(Uri uri)
        {
            // The first handler whose tuple flag is true wins, so list order sets priority; an
            // empty result makes the caller fall back to the root route.
            foreach (var handler in _handlerList)
            {
                var result = handler.HandleProtocol(uri);
                if (result.Item1)
                {
                    return result.Item2;
                }
            }

            return string.Empty;
        }
    }
}
