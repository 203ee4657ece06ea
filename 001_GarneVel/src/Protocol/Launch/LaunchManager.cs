/*
 * Handles app launch. HandleLaunchAsync records the launch type and arguments in the startup info,
 * then takes a target URL from the first toast handler that recognizes the arguments, or else
 * ConfigAgent.RouteRoot, and passes it to DependencyAgent. Building the singleton during type
 * initialization starts a background write of AppState.xml. The handler list holds one
 * NormalHandler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarneVel.InjectionObject;
using GarneVel.Dependency;
using GarneVel.Config;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Popups;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using GarneVel.InjectionObject.Components;
using System.Windows;
using GarneVel.Protocol.ToastNotification;
using System.Windows.Controls;

namespace GarneVel.Protocol.Launch
{
    public sealed class LaunchManager
    {
        /// <summary>
        /// Static fields are initialized in text order, so this constructor runs before
        /// NotificationHandlerList exists; it must not use the list.
        /// </summary>
        private static readonly LaunchManager Instance = new LaunchManager();

        private static readonly List<IToastNotificationHandler> NotificationHandlerList = new List<IToastNotificationHandler>
        {
            new NormalHandler()
        };

        private LaunchManager()
        {
            SaveAppStateToLocal();
        }

        public static LaunchManager GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// The StartUpInfo fields are set synchronously before any routing starts. The routing task
        /// is returned wrapped as a WinRT IAsyncOperation.
        /// </summary>
        public static IAsyncOperation<bool> HandleLaunchAsync(VantageActivationArgs args)
        {
            VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Launch.ToString();
            VantageAPI.Instance.StartUpInfo.LaunchParms = args.Arguments;

            return (TryHandleLaunchAsync(args).AsAsyncOperation());
        }

        private static void SaveAppStateToLocal()
        {
            // Runs on the thread pool so that construction does not wait on file I/O. Errors are
            // logged and the launch continues.
            Task.Run(() =>
            {
                try
                {
                    var dateOfLastRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                    var version = new Version("1.0.0.0");
                    var formattedVersion = new Version(version.Major, version.Minor, version.Build, version.Revision);

                    var appState = new AppState { DateOfLastRun = dateOfLastRun, LastRunVersion = formattedVersion.ToString() };
                    var path = AppDomain.CurrentDomain.BaseDirectory + "\\AppState.xml";
                    var ser = new DataContractSerializer(appState.GetType());
                    var setting = new XmlWriterSettings();
                    setting.Indent = true;
                    setting.NamespaceHandling = NamespaceHandling.OmitDuplicates;
                    // The XmlWriter is disposed before sw is read, which flushes its buffered
                    // output. File.WriteAllText then replaces any earlier file.
                    using (StringWriter sw = new StringWriter())
                    {
                        using (XmlWriter w = XmlWriter.Create(sw, setting))
                        {
                            ser.WriteObject(w, appState);
                        }

                        var result = sw.ToString();
                        File.WriteAllText(path, result);
                    }
                }
                catch (Exception e)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error(e.Message);
                }
            });
        }

        /// <summary>
        /// A null result from the handlers means no notification matched, and ConfigAgent.RouteRoot
        /// becomes the target.
        /// </summary>
        private static async Task<bool> TryHandleLaunchAsync(VantageActivationArgs args)
        {
            var targetUrl = GetTargetUrlByNotificationHandler(args.Arguments) ?? ConfigAgent.RouteRoot;
            return await DependencyAgent.HandleLaunchAsync(targetUrl);
        }

        /// <summary>
        /// Returns Item2 of the first non-null tuple, trying handlers in list order. A null or
        /// empty argument skips every handler and gives null.
        /// </summary>
        private static string GetTargetUrlByNotificationHandler(string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                return null;
            }

            foreach (var handler in NotificationHandlerList)
            {
                var result = handler.HandleNotification(argument);
                if (result != null)
                {
                    return result.Item2;
                }
            }

            return null;
        }
    }
}
