/*
 * Sets up logging for the startup handler, then lets only one instance run by taking a named
 * mutex. A second instance logs and exits. The first instance passes every AppInitializer
 * notification on to the static ClientNotification event, and only then runs initialization with
 * the command-line arguments.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using TapToPairNotice.Helper;
using TapToPairNotice.Product.Vantage;
using TapToPairNotice.Views;

namespace TapToPairNotice
{
    public partial class App : Application
    {
        private Mutex mutex;
        private bool createdNew;
        public static event Action<JObject> ClientNotification;
        private void StartEntrance(object sender, StartupEventArgs e)
        {
            Logger.Setup("TapToPairNotice");
            Logger.Info("**********StartEntrance********** " + string.Join(" ", e.Args));
            // When another process already holds a mutex named "TapToPair", createdNew comes back
            // false and this process ends with exit code 0.
            mutex = new Mutex(true, "TapToPair", out createdNew);
            if (!createdNew)
            {
                Logger.Info("Exit: The software is already running.");
                Environment.Exit(0);
                return;
            }
            // The handler is attached before Initialization so that notifications raised during
            // initialization still reach ClientNotification listeners.
            AppInitializer.Instance.Notification += (jObject) =>
            {
                ClientNotification?.Invoke(jObject);
            };
            AppInitializer.Instance.Initialization(e.Args);
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
