/*
 * Creates an InteractivePipeServer for ConfigServiceAgent.exe with the /init argument and reacts
 * to the JSON messages it delivers. Cloud settings are applied, add-ins whose manifest passes the
 * XML trust check are loaded, and a registry flag is written. One manual-reset event is shared by
 * the message handler and the client-exit handler. Wait blocks until a Fin message arrives or the
 * client exits, then logs component versions.
 */
using System;
using System.IO;
using System.Threading;
using GarneVel.ConfigService.InteractivePipe;
using GarneVel.ConfigService.Metrics;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Subscription;

namespace Evritra.VantageService.ConfigServiceAgent
{
    public class ServiceInitializer : IDisposable
    {
        /// <summary>
        /// Registry key that receives FirstUpdate = "False" once a trusted add-in has been loaded.
        /// </summary>
        private const string VantageServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService";
        private static readonly string ConfigServiceAgentPath = AppDomain.CurrentDomain.BaseDirectory + @"\ConfigServiceAgent.exe";

        private readonly InteractivePipeServer _pipeServer;
        /// <summary>
        /// Starts unset. Because it is manual-reset, a Set that happens before Wait is called still
        /// lets Wait return at once.
        /// </summary>
        private readonly ManualResetEvent _finishedEvent;

        public ServiceInitializer()
        {
            _finishedEvent = new ManualResetEvent(false);
            _pipeServer = new InteractivePipeServer(ConfigServiceAgentPath, "/init");
            _pipeServer.MessageArrived += PipeServerOnMessageArrived;
            _pipeServer.ClientExited += OnClientExited;
        }

        public void Wait()
        {
            // No timeout: if neither a Fin message nor a client exit ever happens, this blocks
            // forever.
            _finishedEvent?.WaitOne();
            // Runs after initialization finishes, so add-ins loaded through the pipe appear in the
            // logged component list.
            MetricsAgent.LogComponentsInfo(SystemComponentsInfoHelper.GetComponentsInfo());
        }

        public void Dispose()
        {
            if (_pipeServer != null)
            {
                // Handlers are detached before disposal so the pipe server's events no longer
                // reach this object while it is torn down.
                _pipeServer.MessageArrived -= PipeServerOnMessageArrived;
                _pipeServer.ClientExited -= OnClientExited;
                _pipeServer?.Dispose();
            }
            _finishedEvent?.Dispose();
        }

        private void OnClientExited(object sender, string e)
        {
            try
            {
                // Set on an already disposed event throws ObjectDisposedException; the catch logs
                // it instead of letting it escape the pipe callback.
                _finishedEvent?.Set();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// A single message may carry several fields, handled in the order CloudConfig, Addin, Fin.
        /// A message carrying both Addin and Fin therefore loads the add-in before Wait is
        /// released.
        /// </summary>
        private void PipeServerOnMessageArrived(object sender, string message)
        {
            try
            {
                LogUtil.Logger.Debug()?.Invoke($"Received message: {message}.");
                var pipeMessage = SerializeUtil.Serialization<PipeMessage>.FromJson(message);
                if (pipeMessage.CloudConfig != null)
                {
                    SubscriptionManager.UpdateSettings(pipeMessage.CloudConfig);
                    LogUtil.Logger.Trace("CloudConfig updated");
                }

                if (pipeMessage.Addin != null)
                {
                    // A missing manifest file throws here. The catch below then skips any Fin in
                    // the same message.
                    var xmlString = File.ReadAllText(VantageConfigUtil.AddinRootFolder + @"\" + pipeMessage.Addin + @"\AddinManifest.xml");
                    // An untrusted manifest is skipped without loading the add-in or touching the
                    // registry.
                    if (CvHelper.IsXmlStringTrusted(xmlString, out var error))
                    {
                        SubscriptionManager.LoadAddin(AddinManifest.FromXml(xmlString));
                        LogUtil.Logger.Debug()?.Invoke($"Load Addin {pipeMessage.Addin}.");
                        Device.Registry.WriteValue(VantageServiceKey, "FirstUpdate", "False", false, RegistryUtil.RegistryValueType.String);
                    }
                }

                if (pipeMessage.Fin != null)
                {
                    // Runs before the event is set, so Wait returns only after the tags are
                    // updated.
                    SubscriptionManager.UpdateAddinImcTags();
                    _finishedEvent.Set();
                    LogUtil.Logger.Trace("Service Initialization Completed");
                }
            }
            catch (Exception ex)
            {
                // An exception here never sets the event; only a later Fin message or client exit
                // releases Wait.
                LogUtil.Logger.Warn(ex.Message);
            }
        }
    }
}
