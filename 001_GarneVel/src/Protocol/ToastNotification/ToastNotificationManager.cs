/*
 * Handles activation from a toast notification through a single shared instance. It records the
 * launch type, raw argument and message name in the startup info, and forwards the activation to
 * the generic message handler. It then asks its handlers, in list order, for a target URL and
 * launches that URL through DependencyAgent. The startup info is written before the handlers run,
 * so everything downstream sees the raw argument in its original case.
 */
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components;
using GarneVel.Protocol.GenericTaskHandler;

namespace GarneVel.Protocol.ToastNotification;

public sealed class ToastNotificationManager
{
    private const string ParamPrefix = "param?";
    private static readonly ToastNotificationManager Instance = new();
    private readonly List<IToastNotificationHandler> _handlerList;

    private ToastNotificationManager()
    {
        // The first handler returning true wins. NormalHandler always returns true, so any handler
        // added after it would never be reached.
        _handlerList = new List<IToastNotificationHandler>
        {
            new NormalHandler(),
        };
    }

    public static ToastNotificationManager GetInstance()
    {
        return Instance;
    }

    public async Task<bool> HandleNotificationAsync(VantageActivationArgs args)
    {
        VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Toast.ToString();
        VantageAPI.Instance.StartUpInfo.LaunchParms = args.Argument;
        VantageAPI.Instance.StartUpInfo.ToastMsgName = GetMsgName(args.Argument);
        GenericMessageHandler.GetInstance().HandleForegroundRequest(args);
        // An empty handler result falls through to the route root.
        var targetUrl = GetTargetUrl(args.Argument ?? string.Empty);
        return await DependencyAgent.HandleLaunchAsync(string.IsNullOrEmpty(targetUrl) ? ConfigAgent.RouteRoot : targetUrl);
    }

    private string GetTargetUrl(string arguments)
    {
        foreach (var handler in _handlerList)
        {
            var res = handler.HandleNotification(arguments);
            if (res.Item1)
            {
                return res.Item2;
            }
        }
        return string.Empty;
    }
    /// <summary>
    /// Extracts the msgName value from a query-like argument, keeping its original case. For
    /// "param?a=1&amp;msgName=Foo", Uri.TryCreate fails (no scheme), the "param?" prefix is
    /// stripped, and splitting on '&amp;' finds "msgName=Foo", so it returns "Foo". It returns
    /// empty for null or empty input, or when no msgName pair exists.
    /// </summary>
    public string GetMsgName(string argument)
    {
        string msgName = string.Empty;
        if (string.IsNullOrEmpty(argument))
        {
            return msgName;
        }
        string tmp = argument;
        if (Uri.TryCreate(argument, UriKind.Absolute, out var uri))
        {
            // If argument is an absolute URI, get the path and query
            tmp = uri.PathAndQuery;
        }
        if (tmp.StartsWith(ParamPrefix, StringComparison.OrdinalIgnoreCase))
        {
            tmp = tmp.Substring(ParamPrefix.Length);
        }
        string[] expList = tmp.Split('&');
        foreach (var exp in expList)
        {
            if (exp.StartsWith("msgName=", StringComparison.OrdinalIgnoreCase))
            {
                // Only the text between the first and second '=' is taken.
                msgName = exp.Split('=')[1];
                break;
            }
        }
        return msgName;
    }
}
