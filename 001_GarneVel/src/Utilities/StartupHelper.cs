using System.Threading.Tasks;
using System.Windows;
using GarneVel.Dependency;
using GarneVel.Helper;
using GarneVel.Protocol.Launch;
using GarneVel.Protocol.Protocol;
using GarneVel.Protocol.ToastNotification;
using GarneVel.Views.Dialog;
using Windows.ApplicationModel.Activation;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The activation path: App.Activate hands each activation (launch, protocol, toast) here; it is routed to its
    /// manager, which checks the dependencies and opens the page (DependencyAgent.HandleLaunchAsync), then the main
    /// window is restored with the activation's arguments.
    /// </summary>
    public static class StartupHelper
    {
        private static bool _dependencyHandlersSet;

        public static async Task HandleOnActivated(VantageActivationArgs args)
        {
            SetDependencyHandlers();
            LogUtil.Logger.Info($"HandleOnActivated: {args.Kind}");
            switch (args.Kind)
            {
                case ActivationKind.Protocol:
                    await ProtocolManager.GetInstance().HandleProtocolAsync(args);
                    break;
                case ActivationKind.ToastNotification:
                    await ToastNotificationManager.GetInstance().HandleNotificationAsync(args);
                    break;
                default:
                    await LaunchManager.HandleLaunchAsync(args);
                    break;
            }
            VantageUiDispatcher.Run(() => (Application.Current?.MainWindow as MainWindow)?.RestoreMainWindow(args));
        }

        /// <summary>Asks the user whether installation errors may be reported; the answer goes to the callback.</summary>
        public static void ShowConsentDialogForReportError(Action<bool> onAnswer)
        {
            Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                var result = await ConsentDialogHelper.ShowAskForReportErrorConsentDialogAsync();
                onAnswer(result == ContentDialogResult.Primary);
            });
        }

        /// <summary>
        /// How DependencyAgent shows its pages and asks its question: dependency pages go to their own pages of the
        /// main window, any other address to the home page (the web UI).
        /// </summary>
        private static void SetDependencyHandlers()
        {
            if (_dependencyHandlersSet)
            {
                return;
            }
            _dependencyHandlersSet = true;
            DependencyAgent.NavigatePage = url =>
            {
                var window = Application.Current?.MainWindow as MainWindow;
                if (window == null || url == null)
                {
                    return;
                }
                if (url.StartsWith(Protocol.Constants.InstallDependencyPage, StringComparison.OrdinalIgnoreCase))
                {
                    window.NavigateToInstallPage(url);
                }
                else if (url.StartsWith(Protocol.Constants.InstallRootCertPage, StringComparison.OrdinalIgnoreCase))
                {
                    window.NavigateToInstallCertRootPage(url);
                }
                else
                {
                    window.NavigateToHomePage(url);
                }
            };
            DependencyAgent.AllowInstallingDependency = async status =>
            {
                var result = await await Application.Current.Dispatcher.InvokeAsync(() =>
                    ConsentDialogHelper.ShowInstallingDependencyConsentDialogAsync(status));
                return result == ContentDialogResult.Primary;
            };
        }
    }
}
