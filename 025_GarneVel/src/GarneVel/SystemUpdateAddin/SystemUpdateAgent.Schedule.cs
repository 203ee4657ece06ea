/*
 * Runs the scheduled side of the system update agent: it keeps a running-instance flag under a
 * lock, reads and writes the update schedule XML, and re-creates the auto-update task when the
 * merged schedule changes. A scheduled event is checked against policy and defer state before the
 * search, download and install pass is awaited. Around that pass the available update list is
 * trimmed of packages installed recently with the same CRC, and the chosen packages are filtered
 * and ordered for install. Repeat installs of a package are recorded in a problematic package XML
 * file so each is reported once, and dock firmware data is published to WMI. OnScheduleEvent sets
 * the running flag before work, and past its policy check every exit reaches
 * OnScheduleEventFinished, which clears the flag and unloads the addin.
 */
using System.Linq;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Sends at most one metric per package ID. An update counts as a repeat when a single
        /// history item carries both its PackageID attribute and a Status of Installed, and the
        /// stored problematic list has no entry for that ID with IsMetricSent set. Each reported ID
        /// is added to the list, so a duplicate ID later in the same array is skipped by the same
        /// check. The list is saved even when updates or the history is null, which writes back the
        /// loaded or empty list as it was.
        /// </summary>
        internal void SendMetricOfProblematicPackage(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation[] updates)
        {
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateHistory updateHistory = GetUpdateHistory();
            GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages problematicPackages = GetProblematicPackages();
            if (updates != null)
            {
                if ((updateHistory?.UpdateHistoryList != null))
                {
                    foreach (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation update in updates)
                    {
                        // Both attribute checks run against the same history item x, so PackageID
                        // on one item and Installed on another does not count. Example: a history
                        // item with PackageID=A and Status=Installed, update A, and no sent record
                        // for A gives one metric and a new record for A.
                        if (updateHistory.UpdateHistoryList.Any(new System.Func<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateHistoryItem, bool>(x => x.UpdateAttributeItemList.Any(new System.Func<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateAttributeItem, bool>(y => y.name == "PackageID" && y.value == update.PackageID)) && x.UpdateAttributeItemList.Any(new System.Func<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateAttributeItem, bool>(y => y.name == "Status" && y.value == "Installed")))) && !problematicPackages.ProblematicPackagesHistory.Any(x => x.PackageID == update.PackageID && x.IsMetricSent))
                        {
                            Tvsu.Util.NewMetricCollection.Exception(new Tvsu.Util.MetricEventFactory.ExceptionEventTaskParams()
                            {
                                ExceptionInfo = "Repeat occurrence: " + update.PackageID,
                            }, "");
                            problematicPackages.ProblematicPackagesHistory.Add(new GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackage()
                            {
                                PackageID = update.PackageID,
                                IsMetricSent = true,
                                Issue = "Repeat occurrence",
                            });
                        }
                    }
                }
            }
            // A failed save is only logged inside SetProblematicPackages; its false result is not
            // checked here.
            SetProblematicPackages(problematicPackages);
        }

        /// <summary>
        /// Returns a fresh empty list when the file is missing or when opening, parsing or
        /// deserializing it throws, so a read failure never reaches the caller as an exception; it
        /// is only logged as a warning.
        /// </summary>
        internal GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages GetProblematicPackages()
        {
            GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages problematicPackages = new GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages();
            try
            {
                if (System.IO.File.Exists(_SentMetricOfPackage))
                {
                    using (System.IO.Stream stream = System.IO.File.OpenRead(_SentMetricOfPackage))
                    {
                        // The file goes through XDocument.Load and back to text before
                        // deserializing, so malformed XML fails at load and lands in the catch
                        // below.
                        problematicPackages = Tvt.Util.Serializer.Deserialize<GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages>(System.Xml.Linq.XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    problematicPackages = new GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages();
                }
            }
            catch (System.Exception)
            {
                problematicPackages = new GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages();
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Error reading file " + _SentMetricOfPackage);
            }
            return problematicPackages;
        }

        /// <summary>
        /// Serializes the list and saves it to the same path GetProblematicPackages reads,
        /// returning false after a logged warning when anything throws. A null serializer result
        /// becomes an empty string, which XDocument.Parse rejects, so that case also ends in false
        /// instead of writing a file.
        /// </summary>
        internal bool SetProblematicPackages(GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages problematicPackages)
        {
            bool success = true;
            try
            {
                System.Xml.Linq.XDocument xdoc = System.Xml.Linq.XDocument.Parse(Tvt.Util.Serializer.Serialize<GarneVel.SystemUpdateAddin.SystemUpdateAgent.ProblematicPackages>(problematicPackages) ?? string.Empty);
                xdoc.Save(_SentMetricOfPackage);
            }
            catch (System.Exception)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Error saving the file ProblematicUpdates.xml.");
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Test-and-set under thisLock: returns the value seen before the call and sets the flag to
        /// true if it was false. The first caller gets false and so owns the run; callers after it
        /// get true until Set_IsInstancesRunning(false) clears the flag.
        /// </summary>
        public bool Get_IsInstancesRunning()
        {
            bool _running = false;
            lock (thisLock)
            {
                _running = _isInstanceRunning;
                if (!_isInstanceRunning)
                {
                    _isInstanceRunning = true;
                }
            }
            return _running;
        }

        /// <summary>
        /// The status response is reset before the lock is taken. While _isDelayedRestartRunning is
        /// set the write is dropped, so neither true nor false reaches _isInstanceRunning until
        /// that flag changes.
        /// </summary>
        public void Set_IsInstancesRunning(bool val)
        {
            ResetCurrentStatusResponse();
            lock (thisLock)
            {
                if (!_isDelayedRestartRunning)
                {
                    _isInstanceRunning = val;
                }
            }
        }

        /// <summary>
        /// Reads the flag under the same lock without claiming it, unlike Get_IsInstancesRunning.
        /// </summary>
        public bool GetInstanceRunningValue()
        {
            lock (thisLock)
            {
                return _isInstanceRunning;
            }
        }

        /// <summary>
        /// Merges the request into the saved schedule and sets Success only when a schedule file
        /// was found and read. The scheduler task is re-created only when Compare returns 1, while
        /// the XML is rewritten for any nonzero result. The response echoes the request's schedule
        /// item, not the merged one.
        /// </summary>
        public Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse SystemUpdate_SetUpdateSchedule(
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest requestXml)
        {
            GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.UpdateScheduleXMLData newXMLData = Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ToUpdateScheduleXMLData(requestXml);
            var response = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse();
            bool isTaskConfigChanged = false;
            try
            {
                // The user schedule path wins when it exists; otherwise the plugin path is used,
                // and if that file is also missing the request fails without changing anything.
                string scheduleUpdateXmlFile = System.IO.File.Exists(_UpdateScheduleXmlPath) ? _UpdateScheduleXmlPath : _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();

                if (!System.IO.File.Exists(scheduleUpdateXmlFile))
                {
                    response.Status = GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Failure.ToString();

                }
                else
                {
                    // The saved data is read from whichever schedule file the existence check
                    // above selected.
                    GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.UpdateScheduleXMLData savedXMLData = _ScheduleUpdateXMLReader?.ReadXMLOrDefault(scheduleUpdateXmlFile) ?? throw new System.Exception("savedXMLData is null");
                    // The saved data is cloned before merging so savedXMLData keeps the unmerged
                    // values for Compare to check against.
                    GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.UpdateScheduleXMLData newSavedData = savedXMLData.Clone();
                    newSavedData.Merge(newXMLData);

                    // A result of 0 means no change and 1 triggers rescheduling;
                    // isTaskConfigChanged below treats any nonzero value as a change for the XML
                    // write.
                    int XMLComparisonResult = newSavedData.Compare(savedXMLData);

                    if (XMLComparisonResult == 1)  // changed
                    {
                        var scheduleTask = new ConfigScheduleTaskSubscription();
                        scheduleTask.CreateAutoUpdateTaskSchedule(Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.ScheduleTriggerExtension.ToScheduleTrigger(newSavedData), newSavedData.ScheduleSwitchState == GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.ScheduleSwitch.On, false, true);
                    }
                    response.Status = GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Success.ToString();
                    isTaskConfigChanged = XMLComparisonResult != 0;
                    // newXMLData now holds the merged result, which is what gets written after the
                    // try block; on the failure paths it still holds only the converted request,
                    // but the write is skipped then.
                    newXMLData = newSavedData;
                }
            }
            catch (System.Exception exc)
            {
                // Success is only set after the read, merge and task creation succeed, so any
                // throw leaves Status short of Success and the write below does not run.
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("SystemUpdate_SetUpdateSchedule - Error: " + exc.Message);
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Info("SystemUpdate_SetUpdateSchedule - status result: " + response.Status);

            // The write runs outside the try block, so an exception from UpdateXml reaches the
            // caller instead of being logged here.
            if (GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Success.ToString() == response.Status && isTaskConfigChanged)
            {
                _ScheduleUpdateXMLReader.UpdateXml(newXMLData);
            }

            response.ScheduleleItem = requestXml.ScheduleleItem;

            return response;
        }

        /// <summary>
        /// Starts with Failure and switches to Success only after a schedule file is read and
        /// deserialized; with neither file present the response stays Failure with no schedule
        /// item. The user schedule path is preferred over the plugin path, and the filter is
        /// applied with the path that was actually read. CreateScheduleSubscription runs first on
        /// every call, before any file is checked.
        /// </summary>
        public Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse SystemUpdate_GetUpdateSchedule(GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.ScheduleUpdateFilterType filterType)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("Get update schedule with filter type: " + filterType);
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse response = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse();
            response.Status = GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Failure.ToString();
            try
            {
                CreateScheduleSubscription();
                string schedulePluginDataPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
                if (System.IO.File.Exists(_UpdateScheduleXmlPath))
                {
                    // FileShare.Read lets other readers open the file at the same time while
                    // writers are refused during this read.
                    using (System.IO.FileStream fileStream = System.IO.File.Open(_UpdateScheduleXmlPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // DTDs are ignored and no resolver is set, so the reader fetches no
                        // external entities; character checking is off and whitespace is skipped.
                        System.Xml.XmlReaderSettings xmlReaderSettings = new System.Xml.XmlReaderSettings()
                        {
                            DtdProcessing = System.Xml.DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(fileStream, xmlReaderSettings))
                        {
                            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest requestXml = Tvt.Util.Serializer.Deserialize<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest>(System.Xml.Linq.XDocument.Load(xmlReader).ToString());
                            response.Status = GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Success.ToString();
                            response.ScheduleleItem = requestXml.ScheduleleItem;
                        }
                    }
                    // This runs after Status is already Success, so an exception from the filter
                    // is logged below while the response still reports Success.
                    Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ConfigScheduleUpdateFilter(response.ScheduleleItem, filterType, _UpdateScheduleXmlPath);
                }
                else if (System.IO.File.Exists(schedulePluginDataPath))
                {
                    // Same read as the branch above, against the plugin path.
                    using (System.IO.FileStream fileStream = System.IO.File.Open(schedulePluginDataPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        System.Xml.XmlReaderSettings xmlReaderSettings = new System.Xml.XmlReaderSettings()
                        {
                            DtdProcessing = System.Xml.DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(fileStream, xmlReaderSettings))
                        {
                            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest requestXml = Tvt.Util.Serializer.Deserialize<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest>(System.Xml.Linq.XDocument.Load(xmlReader).ToString());
                            response.Status = GarneVel.SystemUpdateAddin.SystemUpdateAgent.Result.Success.ToString();
                            response.ScheduleleItem = requestXml.ScheduleleItem;
                        }
                    }
                    Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ConfigScheduleUpdateFilter(response.ScheduleleItem, filterType, schedulePluginDataPath);
                }
            }
            catch (System.Exception exc)
            {
                // Failures are logged at Info level and swallowed; the response goes back with
                // whatever status and item were set before the throw.
                Evritra.VantageService.Utilities.LogUtil.Logger.Info(string.Format("Exception while handling GetUpdateSchedule contract request.\r\n{0}\r\n exception info:{1}", string.Empty, exc.ToString()));
            }
            return response;
        }

        private void mydelegate(Evritra.VantageService.Utilities.Contract.Response response)
        {
        }

        /// <summary>
        /// Returns true when any of three policy sources rules out the run-once task: the static
        /// RunOnceDisabled flag, monthly update enabled, or an auto-update trigger time other than
        /// DateTime.MinValue. For example, a set trigger time alone is enough even when both flags
        /// are false.
        /// </summary>
        public static bool IsRunOnceTaskDisabled()
        {
            bool bRunOnceDisabled = false;
            ADPolicyAgentWrapper policyAgent = new ADPolicyAgentWrapper(new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper());

            if (ADPolicyAgent.RunOnceDisabled == true || policyAgent.MonthlyUpdateEnabled || policyAgent.AutoUpdateTriggerTime != System.DateTime.MinValue)
            {
                bRunOnceDisabled = true;
            }
            return bRunOnceDisabled;
        }

        //=============== OnScheduleEvent ===============

        public async System.Threading.Tasks.Task OnScheduleEvent(string scheduleEventName)
        {
            // A policy-disabled event unloads the addin and returns before the running flag or the
            // version table is touched; past that point every exit reaches OnScheduleEventFinished
            // in the finally block.
            ADPolicyAgentWrapper policyAgent = new ADPolicyAgentWrapper(new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper());
            if (policyAgent.IsPolicyDisabled(scheduleEventName))
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"The schedule task {scheduleEventName} is disabled by policy.");
                UnloadAddin(false);
                return;
            }

            // Set directly rather than claimed through Get_IsInstancesRunning; as in
            // Set_IsInstancesRunning, the write has no effect while a delayed restart is marked
            // running.
            Set_IsInstancesRunning(true);
            Tvsu.Engine.PluginDataBase.Instance.UpdateVersionTable();
            try
            {
                // Skips the run when the event is one of the defer-capable tasks with deferral
                // enabled but SupportDeferUpdate returns false. A null event name bypasses this
                // check.
                if (scheduleEventName != null &&
                    IsDeferSupported(scheduleEventName) &&
                    !_DeferUpdatesAgent.SupportDeferUpdate())
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("This task scheduler event is created but no task need to be handled. Then trigger Addin Unload");
                    OnScheduleEventFinished();
                    return;
                }

                // In quiet launch mode, an event that compares equal to the stored policy
                // NotificationStatus stops the run before any update work starts.
                if (Tvt.Util.CommonUtils.QuietLaunch)
                {
                    var event_data = new Evritra.VantageService.Utilities.EventHub.Contract.Notification
                    {
                        EventData = new Evritra.VantageService.Utilities.EventHub.Contract.NotificationEventData()
                        {
                            Trigger = $"TaskScheduler to {scheduleEventName}",
                        },
                        Type = Evritra.VantageService.Utilities.EventHub.Contract.Notification.ASU_Policy()
                    };
                    if (Evritra.VantageService.Utilities.EventHub.Contract.Notification.Compare(event_data, policyAgent.NotificationStatus))
                    {
                        Evritra.VantageService.Utilities.LogUtil.Logger.Info("the notification has been displayed once, so OnScheduleEvent event is not triggered.");
                        OnScheduleEventFinished();
                        return;
                    }
                }
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("start execute scheduledtask");
                // The status manager start, version monitor and delayed-restart cancel happen
                // before ExecuteUpdateTask is set and the update pass begins;
                // OnScheduleEventFinished stops the status manager again.
                GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();
                UAPVersionMonitor.Instance().Start();
                CancelDelayedRestart();
                GarneVel.SystemUpdateAddin.SystemUpdateAddin.ExecuteUpdateTask = true;
                // The scheduled-task execute type and the Schedule trigger type identify this run
                // to the shared search path; supportLater is true only when the deferral context
                // holds data.
                await SearchAndDownloadInstallUpdates(
                    Tvt.Util.Enum.ExecuteType.ScheduledTask,
                    systemUpdateOptions: GetScheduleUpdateOptions(),
                    supportLater: IsDeferTaskCreatedByLDM(),
                    triggerType: SystemUpdateAgent.TriggerType.Schedule);
            }
            catch (System.Exception exc)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("exe task exception. " + exc.Message);
            }
            finally
            {
                OnScheduleEventFinished();
            }
        }

        /// <summary>
        /// Clears the running flag, subject to the delayed-restart rule in Set_IsInstancesRunning,
        /// then cancels keep-alive, stops the schedule status and unloads the addin.
        /// </summary>
        private void OnScheduleEventFinished()
        {
            Set_IsInstancesRunning(false);
            CancelKeepAlive();
            GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
            UnloadAddin(false);
        }

        public bool IsDeferTaskCreatedByLDM()
        {
            // True whenever the deferral context singleton holds any data; OnScheduleEvent passes
            // this as supportLater.
            return GarneVel.SystemUpdateAddin.Defer.DeferralContext.Instance().Data != null;
        }

        public bool IsDeferTaskExist()
        {
            return _ScheduleUpdateAgent.IsDeferTaskExist();
        }

        private bool IsDeferSupported(string scheduleEventName)
        {
            var deferScheduleEvents = new System.Collections.Generic.List<string>
            {
                ConfigScheduleTaskSubscription.WeeklyTaskName,
                ConfigScheduleTaskSubscription.DeferTaskName
            };
            // Only the weekly and defer task names qualify, and only when the defer agent exists
            // and DeferUpdateEnabled is true; a null agent yields false through the
            // null-conditional comparison.
            return _DeferUpdatesAgent?.DeferUpdateEnabled == true && deferScheduleEvents.ContainsInvariant(scheduleEventName);
        }

        //=============== SearchAndDownloadInstallUpdates ===============

        public System.Action<GarneVel.SystemUpdateAddin.Config.SystemUpdateOptions>[] GetScheduleUpdateOptions()
        {
            System.Action<GarneVel.SystemUpdateAddin.Config.SystemUpdateOptions>[] systemUpdateOptions = null;

            bool isRetry = false;
            // Refreshing CurrentUapVersion happens on every call, even when no options are
            // returned.
            Tvsu.Environment.EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isRetry);

            // Without cancel support the method returns null, which is also the default for
            // systemUpdateOptions in SearchAndDownloadInstallUpdates. With it, the single option
            // routes a cancelled scheduled download and install to the status manager.
            if (Tvsu.Environment.EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                systemUpdateOptions = new System.Action<GarneVel.SystemUpdateAddin.Config.SystemUpdateOptions>[]
                {
                        GarneVel.SystemUpdateAddin.Config.SystemUpdateOptions.WithCancelScheduledDownloadAndInstallHandler(() =>
                        {
                            GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateStatusManager.Instance.OnDownloadAndInstallCancelled();
                        })
                };
            }

            return systemUpdateOptions;
        }

        public async System.Threading.Tasks.Task SearchAndDownloadInstallUpdates(
            Tvt.Util.Enum.ExecuteType executeType,
            string DockId = null,
            bool supportDefer = false,
            System.Action<GarneVel.SystemUpdateAddin.Config.SystemUpdateOptions>[] systemUpdateOptions = null,
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.AutoUpdateRequest autoUpdateRequest = null,
            string clientId = null,
            bool supportLater = false,
            GarneVel.SystemUpdateAddin.SystemUpdateAgent.TriggerType triggerType = GarneVel.SystemUpdateAddin.SystemUpdateAgent.TriggerType.Unknown,
            bool autoClose = true,
            bool downloadBeforeConfirm = false)
        {
            // Any pending stop is cancelled and the status response reset before cached defer
            // requests are handled. The search and the download then run with every parameter.
            CancelStopHandleDownloadNInstall();
            SetStackTraceString();
            ResetCurrentStatusResponse();
            _DeferUpdatesAgent.HandlingCachedDeferRequests();
            // The overload takes triggerType and clientId first, so the arguments are reordered
            // here instead of being passed in declaration order.
            await SearchAndDownloadInstallUpdates(triggerType, executeType, clientId, autoUpdateRequest, DockId, supportDefer, systemUpdateOptions, supportLater, autoClose, downloadBeforeConfirm);
        }

        /// <summary>
        /// Reads the first dock firmware package ID and version, then fills and saves the dock
        /// manager WMI record only when IsUpdateAvailable holds and a firmware ID was found. The
        /// device and dock WMI entries for DockId are updated in every case, with an empty version
        /// when no firmware update exists; all failures are logged at Info and swallowed.
        /// </summary>
        public void HandleDockWMI(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse availableUpdates, string DockId)
        {
            try
            {
                string dockPackageId = GetDockFirmwarePackageID(availableUpdates);
                string dockFWVer = GetDockFirmwarePackageVersion(availableUpdates);
                if (!IsUpdateAvailable(availableUpdates))
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("No updates available for Dock.");
                }

                else
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Info("dockpackageid=" + dockPackageId);
                    if (!string.IsNullOrEmpty(dockPackageId))
                    {
                        Tvsu.WMI.Dock.DockManager dockDetailInfo = new Tvsu.WMI.Dock.DockManager();
                        // The serial number identifies the dock when present, with the MAC address
                        // as fallback.
                        dockDetailInfo.DockId = !string.IsNullOrEmpty(Tvsu.Util.USBDevInfo.Instance.SerialNumber) ? Tvsu.Util.USBDevInfo.Instance.SerialNumber : Tvsu.Util.USBDevInfo.Instance.MACAddress;
                        dockDetailInfo.MachineType = Tvsu.Util.USBDevInfo.Instance.MachineType;
                        dockDetailInfo.MACAddress = Tvsu.Util.USBDevInfo.Instance.MACAddress;
                        dockDetailInfo.SerialNumber = Tvsu.Util.USBDevInfo.Instance.SerialNumber;
                        dockDetailInfo.OldVersion = Tvsu.Util.USBDevInfo.Instance.FWVersion;
                        dockDetailInfo.NewVersion = dockFWVer;
                        dockDetailInfo.ErrorCode = string.Empty;
                        dockDetailInfo.FWUpdateDate = string.Empty;
                        dockDetailInfo.UpdateStatus = string.Empty;

                        Tvsu.WMI.Dock.DockPackgeInfo dockPackgeInfo = new Tvsu.WMI.Dock.DockPackgeInfo();
                        dockPackgeInfo.dockManager = dockDetailInfo;
                        dockPackgeInfo.packageID = dockPackageId;
                        Tvsu.WMI.Dock.DockManagerWMIHelper.Instance.InitializeData(dockPackgeInfo);

                        Tvsu.WMI.Dock.DockManagerWMIHelper.Instance.Save();
                    }
                }
                var dockDevice = Tvsu.WMI.Dock.DockDevice.GetInstance();
                if (dockDevice != null)
                {
                    dockDevice.AvailableFWVersion = dockFWVer;
                }
                Tvsu.WMI.Dock.DockWMIManager.Instance.UpdateDockDeviceWMIInfoByDockId(DockId, dockFWVer);
                // The third argument is true exactly when no firmware version was found.
                Tvsu.WMI.Dock.DockWMIManager.Instance.UpdateDockInfoWMIInfoByDockId(DockId, null, string.IsNullOrEmpty(dockFWVer) ? true : false, dockFWVer);
            }
            catch (System.Exception exc)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("HandleDockWMI exception: " + exc.ToString());
            }
        }

        /// <summary>
        /// Only the first entry is checked: it needs a non-empty PackageID and PackageSeverity. For
        /// example, a list whose first entry has an ID but no severity returns false even when a
        /// later entry has both.
        /// </summary>
        private static bool IsUpdateAvailable(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse availableUpdates)
        {
            if (availableUpdates != null)
            {
                if (availableUpdates.UpdateInfo?.Count() > 0)
                {
                    if (!string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageID))
                    {
                        if (!string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageSeverity))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the ID of the first dFirmware entry, or an empty string when there is none or
        /// the response or its list is null; GetDockFirmwarePackageVersion scans the same way, so
        /// both values come from the same entry.
        /// </summary>
        private static string GetDockFirmwarePackageID(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse availableUpdates)
        {
            string dockPackageId = string.Empty;

            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation update in availableUpdates.UpdateInfo)
                {
                    if (update.PackageType == Tvt.XmlPackageProcessor.PackageType.dFirmware.ToString())
                    {
                        dockPackageId = update.PackageID;
                        break;
                    }
                }
            }

            return dockPackageId;
        }

        /// <summary>
        /// Same scan as GetDockFirmwarePackageID, returning PackageVersion instead.
        /// </summary>
        private static string GetDockFirmwarePackageVersion(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse availableUpdates)
        {
            string dockFWVer = string.Empty;

            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation update in availableUpdates.UpdateInfo)
                {
                    if (update.PackageType == Tvt.XmlPackageProcessor.PackageType.dFirmware.ToString())
                    {
                        dockFWVer = update.PackageVersion;
                        break;
                    }
                }
            }

            return dockFWVer;
        }

        /// <summary>
        /// Drops updates whose last recorded install matches the current package. An update is
        /// removed only when its reboot type is Forced, NONE or Delayed, history has its PackageID
        /// with a successful install status, the CRCs match, and the install is at most 30 whole
        /// days old. history must be non-null once any update has one of those reboot types.
        /// </summary>
        public void RemoveInstalledLastTimePackage(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse result, System.Collections.Generic.Dictionary<string, Tvsu.UpdateHistory.DetailedUpdateHistory> history)
        {
            if (result != null && result.UpdateInfo != null)
            {
                // Removals go to a list copy while the original array is enumerated; the copy
                // replaces UpdateInfo at the end even when nothing was removed.
                var updateInfos = result.UpdateInfo.ToList();
                foreach (var update in result.UpdateInfo)
                {
                    if (update.PackageRebootType.Equals(Tvt.XmlPackageProcessor.RebootType.Forced.ToString()) ||
                        update.PackageRebootType.Equals(Tvt.XmlPackageProcessor.RebootType.NONE.ToString()) ||
                        update.PackageRebootType.Equals(Tvt.XmlPackageProcessor.RebootType.Delayed.ToString()))
                    {
                        if (history.ContainsKey(update.PackageID))
                        {
                            var updateHistory = history[update.PackageID];
                            if (updateHistory.Status.Equals(Tvsu.UpdateHistory.UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.INSTALL_SUCCESSFUL)) ||
                                updateHistory.Status.Equals(Tvsu.UpdateHistory.UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.DISM_Success_REBOOT_REQUIRED)))
                            {
                                // A missing CRC is filled in on the update object itself from the
                                // SHA-256 of its description file, so the caller sees the computed
                                // value afterwards.
                                if (string.IsNullOrEmpty(update.Crc))
                                {
                                    // get crc by path
                                    update.Crc = Tvt.Util.CrcGenerator.GetSHA256Hash(update.PackageDescPath);
                                }
                                if (updateHistory.Crc.Equals(update.Crc))
                                {
                                    // InstallDate is read as ticks. TimeSpan.Days truncates, so an
                                    // install 30 days and 20 hours ago gives 30 and still
                                    // qualifies, while 31 days does not.
                                    var date = new System.DateTime(updateHistory.InstallDate);
                                    if ((System.DateTime.Now - date).Days <= 30)
                                    {
                                        Tvsu.Util.NewMetricCollection.Exception(new Tvsu.Util.MetricEventFactory.NotMatchWithLastTimeExceptionTaskParams()
                                        {
                                            ExceptionType = "ScheduledIgnore",
                                            PackageID = updateHistory.Id,
                                            PreviousVersion = updateHistory.Version,
                                        }, Tvsu.Util.MetricEventFactory.LaunchMode);
                                        Evritra.VantageService.Utilities.LogUtil.Logger.Info($"{update.PackageID} is removed from avaiable update list because it's installed last time.");
                                        updateInfos.Remove(update);
                                    }
                                }
                            }
                        }
                    }
                }
                result.UpdateInfo = updateInfos.ToArray();
            }
        }

        //=============== OrderBeforeSchedulerDownloadAndInstall ===============

        public string[] OrderBeforeSchedulerDownloadAndInstall(System.Collections.ArrayList updatelist, Tvt.Util.Enum.ExecuteType executeType)
        {
            // Returns package IDs in install order. Each ID in updatelist must be in the plugin
            // database to be kept; unknown IDs are dropped silently. Any exception is logged and
            // the IDs gathered so far are returned, which is an empty array unless the failure
            // happens in the final loop.
            System.Collections.ArrayList afterOrderList = new System.Collections.ArrayList();
            try
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("OrderBeforeSchedulerDownloadAndInstall begin");
                System.Collections.Generic.Dictionary<string, Tvsu.Beans.Update> AvailableupdateList = new System.Collections.Generic.Dictionary<string, Tvsu.Beans.Update>();
                System.Collections.Generic.Dictionary<Tvsu.Beans.Update, string> orderInstallList = new System.Collections.Generic.Dictionary<Tvsu.Beans.Update, string>();
                Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref orderInstallList);
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                var ignoredUpdates = GetIgnoredUpdates();
                foreach (string packageid in updatelist)
                {
                    if (AvailableupdateList.ContainsKey(packageid))
                    {
                        // The Schedule execute type keeps every known package without any
                        // filtering.
                        if (executeType == Tvt.Util.Enum.ExecuteType.Schedule) //schedule download and install
                        {
                            list.Add(AvailableupdateList[packageid]);
                        }
                        else
                        {
                            var packageTypeFilterEnabled = false;
                            var autoPackageTypeFilterEnabled = false;
                            // For install, the package type filter is on when the auto filter
                            // value is true, or when it is unset and the general filter is
                            // enabled; the auto flag passed to the policy check is true only in
                            // the first case. Example: an auto value of false turns the filter off
                            // even if PackageTypeFilterEnabled is true.
                            if (executeType == Tvt.Util.Enum.ExecuteType.install)
                            {
                                if ((Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue is null &&
                                    Tvsu.Environment.EnvironmentManager.Instance.PackageTypeFilterEnabled) || Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue == true)
                                {
                                    packageTypeFilterEnabled = true;
                                    autoPackageTypeFilterEnabled = Tvsu.Environment.EnvironmentManager.Instance.AutoPackageTypeFilterValue == true;
                                }
                            }
                            else
                            {
                                packageTypeFilterEnabled = Tvsu.Environment.EnvironmentManager.Instance.PackageTypeFilterEnabled;
                            }
                            // A package is kept by the first rule that holds: passing the type
                            // policy, critical severity, or absence from the ignore list by
                            // package name. So with the filter off a non-critical package is kept
                            // unless ignored, and with it on a package failing the policy still
                            // gets the later two chances.
                            if (packageTypeFilterEnabled && Tvsu.Sdk.SuSdk.Instance.CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(AvailableupdateList[packageid].Package.PackageType.Type, AvailableupdateList[packageid].Package.Severity, autoPackageTypeFilterEnabled))
                            {
                                list.Add(AvailableupdateList[packageid]);
                            }
                            // Bypass the policy of type filter if the update is critical
                            else if (AvailableupdateList[packageid].Package.Severity.Type == Tvt.XmlPackageProcessor.SeverityType.Critical)
                            {
                                list.Add(AvailableupdateList[packageid]);
                            }
                            // item not in ignore list
                            else if (!ignoredUpdates.IgnoredUpdates.Any(x => x.PackageName == AvailableupdateList[packageid].Package.Name))
                            {
                                list.Add(AvailableupdateList[packageid]);
                            }
                        }
                    }
                }
                Tvsu.Beans.Update[] AvailableArray = list.ToArray(typeof(Tvsu.Beans.Update)) as Tvsu.Beans.Update[];
                // The ordering processor sets the final order; the task list is created from the
                // ordered array and then refreshed against the unordered one.
                Tvsu.Beans.Update[] afterOrderUpdates = new Tvsu.Coreq.OrderOfInstallProcessor().ProcessUpdates(AvailableArray);
                Tvsu.Engine.UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(afterOrderUpdates);
                RefreshUpdateTaskListAfterOrder(AvailableArray, afterOrderUpdates);
                // The returned IDs follow afterOrderUpdates exactly, not the order of updatelist.
                foreach (Tvsu.Beans.Update update in afterOrderUpdates)
                {
                    afterOrderList.Add(update.Package.Id);
                }
            }
            catch (System.Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("OrderBeforeSchedulerDownloadAndInstall exception: " + e.ToString());
            }
            return afterOrderList.ToArray(typeof(string)) as string[];
        }
    }
}
