/*
 * Drives an update session with ConfigServiceAgent.exe, whose pipe server is created with the
 * /update argument. Incoming JSON messages may carry cloud settings, a service update event name,
 * an add-in update event name, the applicable add-in list and a Fin marker. Each add-in message
 * starts a background task that opens the named event, installs the add-in if its manifest is
 * trusted, and then sets a local event kept in a concurrent bag. ExecuteUpdate waits for the
 * service download signal and hands the event name and the add-in events to the callback. It then
 * waits for completion and logs component versions. Dispose releases the events and pipe, then
 * clears the Update folder except hash-named temporary files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.ConfigService.InteractivePipe;
using GarneVel.ConfigService.Metrics;
using Evritra.VantageService.Utilities;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;


namespace Evritra.VantageService.ConfigServiceAgent
{
    public class UpdateAgent : IDisposable
    {
        private static readonly string ConfigServiceAgentPath = AppDomain.CurrentDomain.BaseDirectory + @"\ConfigServiceAgent.exe";
        /// <summary>
        /// Holds one event per add-in message. Each event is set in UpdateAddin's outer finally
        /// whatever the outcome, so waiters are never left on a failed add-in.
        /// </summary>
        private readonly ConcurrentBag<ManualResetEvent> _addinInstallEvents;
        private readonly InteractivePipeServer _pipeServer;

        //This event is set when the service update files are downloaded and are ready for Services to update to start the new service.
        private ManualResetEvent _serviceDownloadCompletedEvent;

        //This event is set when the FIN command is received or the config service agent exits.
        private ManualResetEvent _finishedEvent;

        //Holds the name of the service update event, so it can be opened and used as completion event when service update starts.
        private string _serviceUpdateHandleName = string.Empty;

        /// <summary>
        /// Handlers are attached here, so messages can be processed, and add-in tasks started,
        /// before ExecuteUpdate is called.
        /// </summary>
        public UpdateAgent()
        {
            _addinInstallEvents = new ConcurrentBag<ManualResetEvent>();
            _finishedEvent = new ManualResetEvent(false);
            _serviceDownloadCompletedEvent = new ManualResetEvent(false);
            _pipeServer = new InteractivePipeServer(ConfigServiceAgentPath, "/update");
            _pipeServer.MessageArrived += PipeServerOnMessageArrived;
            _pipeServer.ClientExited += OnClientExited;
        }

        /// <summary>
        /// called by Service update process for redirecting the addins update complete event to new service update process.
        ///     Propagates addins update event to service update process;
        ///     Blocks to wait for the update process to finish;
        /// Addin Update always happens before Service Update.
        /// </summary>
        /// <param name="serviceUpdated">just before ending service update process, addins' update events will be redirected to new service update process by setting the serviceUpdated</param>
        public void ExecuteUpdate(Action<string, WaitHandle[]> serviceUpdated)
        {
            LogUtil.Logger.Trace("Waiting for ServiceDownloadCompletedEvent Being Set");
            // Released either by a ServiceUpdate message or by the client exiting. In the second
            // case the handle name stays an empty string.
            _serviceDownloadCompletedEvent.WaitOne();
            // The bag is snapshotted at this moment: add-in events added after this line are not
            // passed to the callback. The callback may be null, in which case nothing is handed
            // over.
            serviceUpdated?.Invoke(_serviceUpdateHandleName, _addinInstallEvents.Select(it => (WaitHandle)it).ToArray());

            LogUtil.Logger.Trace("Waiting for FIN command from ConfigServiceAgent Being Set");
            // Blocks until a Fin message arrives or the client exits; there is no timeout.
            _finishedEvent.WaitOne();
            MetricsAgent.LogComponentsInfo(SystemComponentsInfoHelper.GetComponentsInfo());
        }

        public void Dispose()
        {
            // TryTake drains the bag, so each add-in event is disposed exactly once.
            while (_addinInstallEvents.TryTake(out var eventHandle))
            {
                eventHandle.Dispose();
            }

            if (_pipeServer != null)
            {
                _pipeServer.MessageArrived -= PipeServerOnMessageArrived;
                _pipeServer.ClientExited -= OnClientExited;
                _pipeServer?.Dispose();
            }

            _finishedEvent?.Dispose();
            // Nulling the fields turns later null-conditional Set calls in OnClientExited into
            // no-ops instead of calls on disposed events.
            _finishedEvent = null;
            _serviceDownloadCompletedEvent?.Dispose();
            _serviceDownloadCompletedEvent = null;
            // Cleanup runs on every Dispose, removing the downloaded update files under
            // ServiceConfigRoot.
            DeleteFinishedComponents($@"{VantageConfigUtil.ServiceConfigRoot}\Update\");
        }

        /// <summary>
        /// Deletes the files under the folder, called after success update completed
        /// </summary>
        /// <param name="folder">the folder holding the files and directories downloaded during update</param>
        /// <returns>true if delete successfully, false when update is interrupted and the leftovers are not cleaned.</returns>
        private static bool DeleteFinishedComponents(string folder)
        {
            try
            {
                // A folder that is already gone counts as successfully cleaned.
                if (!Directory.Exists(folder))
                {
                    return true;
                }

                var deleteSuccess = true;
                var files = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);
                foreach (var filePath in files)
                {
                    // Files with a 64-hex-digit extension are kept. They mark this folder, and
                    // through recursion every parent, as not fully deleted.
                    if (IsTempFile(filePath))
                    {
                        deleteSuccess = false;
                        continue;
                    }

                    File.Delete(filePath);
                }

                var directories = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
                foreach (var directory in directories)
                {
                    // A subfolder that cannot be emptied also keeps this folder from being
                    // deleted.
                    if (!DeleteFinishedComponents(directory))
                    {
                        deleteSuccess = false;
                    }
                }

                if (deleteSuccess)
                {
                    // Non-recursive delete; it is reached only after every file and subfolder has
                    // been removed, so the folder is empty.
                    Directory.Delete(folder);
                }

                return deleteSuccess;
            }
            catch (Exception ex)
            {
                // Files deleted before the exception stay deleted, but the method reports false.
                LogUtil.Logger.Error($"DeleteFinishedComponents({folder}) failed. {ex.Message}");
            }

            return false;
        }

        private static bool IsTempFile(string filePath)
        {
            // Matches an extension that is a dot followed by exactly 64 hexadecimal digits. ".dll"
            // or a 63-digit suffix does not match.
            return Regex.IsMatch(Path.GetExtension(filePath), @"^\.[0-9a-fA-F]{64}$");
        }

        private void OnClientExited(object sender, string e)
        {
            try
            {
                // Both events are set so ExecuteUpdate cannot stay stuck at either wait if the
                // agent exits early.
                _serviceDownloadCompletedEvent?.Set();
                _finishedEvent?.Set();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Fields are handled in the order CloudConfig, ServiceUpdate, Addin, ApplicableAddins,
        /// Fin. One message can therefore start an add-in task and release the final wait together.
        /// </summary>
        private void PipeServerOnMessageArrived(object sender, string message)
        {
            try
            {
                LogUtil.Logger.Debug()?.Invoke($"Received message {message}.");
                var pipeMessage = SerializeUtil.Serialization<PipeMessage>.FromJson(message);
                if (pipeMessage.CloudConfig != null)
                {
                    SubscriptionManager.UpdateSettings(pipeMessage.CloudConfig);
                    LogUtil.Logger.Trace("CloudConfig Updated");
                }

                if (pipeMessage.ServiceUpdate != null)
                {
                    LogUtil.Logger.Trace($"Received Service Update EventHandleName {pipeMessage.ServiceUpdate}");
                    // Stored before the event is set, so ExecuteUpdate reads the new name once it
                    // wakes.
                    _serviceUpdateHandleName = pipeMessage.ServiceUpdate;
                    _serviceDownloadCompletedEvent.Set();
                }

                if (pipeMessage.Addin != null)
                {
                    var addinUpdateEventName = pipeMessage.Addin;
                    var installCompleteEvent = new ManualResetEvent(false);
                    // Added before the task starts, so a snapshot taken after this message
                    // includes the event even if the task has not run yet.
                    _addinInstallEvents.Add(installCompleteEvent);
                    // Runs off the pipe callback thread; several add-ins can update at the same
                    // time.
                    Task.Run(() =>
                    {
                        UpdateAddin(addinUpdateEventName, installCompleteEvent);
                    });
                }

                if (pipeMessage.ApplicableAddins != null)
                {
                    AddinOtaHelper.UpdateApplicableAddins(pipeMessage.ApplicableAddins);
                    LogUtil.Logger.Trace("Received Applicable Addins Message.");
                }

                if (pipeMessage.Fin != null)
                {
                    _finishedEvent.Set();
                    LogUtil.Logger.Trace("Update Process Completed!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private void UpdateAddin(string updateEventName, ManualResetEvent completeEvent)
        {
            try
            {
                LogUtil.Logger.Debug()?.Invoke($"{updateEventName} downloaded and ready for Update.");
                // The named event belongs to another process. If it cannot be opened, the method
                // returns and the outer finally still sets completeEvent.
                var eventHandle = EventWaitHandle.TryOpenExisting(updateEventName, out var addinUpdateCompleteEvent);
                if (!eventHandle)
                {
                    LogUtil.Logger.Warn("Addin Update Complete Event cannot be open.");
                    return;
                }
                try
                {
                    // The add-in folder name is the text before the first '-', for example
                    // "Foo-1a2b" gives "Foo".
                    var addinName = updateEventName.Split('-')[0];
                    // Reads AddinManifest_.xml, not the AddinManifest.xml read during
                    // initialization.
                    var xmlString = File.ReadAllText(VantageConfigUtil.AddinRootFolder + @"\" + addinName + @"\AddinManifest_.xml");
                    var certTrusted = CvHelper.IsXmlStringTrusted(xmlString, out var error);

                    // An untrusted manifest is skipped, but the named event is still set below.
                    if (certTrusted) 
                    {
                        AddinOtaHelper.UpdateAddin(AddinManifest.FromXml(xmlString), addinUpdateCompleteEvent);
                        LogUtil.Logger.Debug()?.Invoke($"{addinName} Updated and loaded!");
                    }
                }
                finally
                {
                    // Once opened, the named event is always signaled and released, even when
                    // reading or installing fails, so the other process is not left waiting.
                    addinUpdateCompleteEvent.Set();
                    addinUpdateCompleteEvent.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
            finally
            {
                // Set on every path, including failure to open the named event, so the handle
                // passed to the service update callback always completes.
                completeEvent.Set();
            }
        }
    }
}
