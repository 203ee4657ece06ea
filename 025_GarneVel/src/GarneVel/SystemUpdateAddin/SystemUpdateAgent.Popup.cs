/*
 * Shows the update confirmation dialog and runs the logon-time part of the automatic update
 * workflow. ShowPopup launches a separate dialog executable in the user's session after checking
 * its signature, passes it a serialized request on the command line and turns its exit code into a
 * dialog result; if the signature check fails, a native message box is shown instead.
 * OnUserLoginEvent decides whether to run a catch-up weekly schedule or CheckUpdateTasklist, which
 * resumes downloads or installs that were pending. Around these sit the schedule-run checks,
 * progress reporting and the split of pending updates by reboot type that the install path uses.
 */
using PolicyAgent;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.Rpc;
using Evritra.VantageService.Utilities.Rpc.NamedPipes;
using Evritra.VantageService.Utilities.Rpc.NamedPipes.Local.Client;
using Evritra.Modern.Contracts.SystemOptimization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.UtilitiesExtensions;
using GarneVel.AddinInterface;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.Hypothesis;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.Utilities;
using GarneVel.SystemUpdateAddin.Utilities.RpcClients;
using GarneVel.SystemUpdateAddin.Utilities.RpcServers;
using Torteno.Vantage.Addin.Baiying;
using Common.tvt_filedownloader;
using ConfigScheduledTask;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaskScheduler;
using Tvsu.Beans;
using Tvsu.Config;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Gen_Doc;
using Tvsu.Search;
using Tvsu.Search.Beans;
using Tvsu.Util;
using Tvsu.Util.XmlPlugin;
using Tvt.NetUtils;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
	{
		/// <summary>
		/// Returns the dialog's exit code as a Win32DialogResult. If the exit code is not a known
		/// result, it returns NO_Cancel. If the signature check fails, it returns Launch or
		/// LaunchDone. supportDefer and supportLater choose the button layout, detectDND lets the
		/// dialog cancel itself when Do Not Disturb is on, and hasRestartUpdate only changes the
		/// primary button's label.
		/// </summary>
		private SUMessageBox.Win32DialogResult ShowPopup(bool supportDefer, bool supportLater, string message, string warning, string appName = null, bool detectDND = false, bool autoClose = true, bool hasRestartUpdate = true,string hint = null)
		{
			SUMessageBox.Win32DialogResult result = SUMessageBox.Win32DialogResult.NO_Cancel;
			// The title falls back to the current app name from the task database when no appName
			// is passed; the Baiying SKU name is then replaced by its display constant.
			string appNameTemp = (appName != null) ? appName : UpateTaskListDataBase.Instance.CurrentAppName;
			if (appNameTemp.ToLower().Equals(Tvt.Util.XMLProcessor.IFIXCONTEXT_SKU.Baiying.ToString().ToLower()))
			{
				appNameTemp = CURRENT_BAIYING_APP_NAME;
			}

			try
			{
				if (appName == null)
				{
                    bool is_production_package = false;
                    string currentVantageVersion = GetCurrentVantageVersion(ref is_production_package);
                    if (!string.IsNullOrEmpty(currentVantageVersion))
					{
						Version version = Version.Parse(currentVantageVersion.Replace(",", "."));
                        if (!is_production_package && version.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
							appNameTemp = OLD_UAP_NAME;
						}
					}
				}
			}
			catch (Exception)
			{
			}

			// Arabic ("ar") and Hebrew ("he") locales make the dialog lay out right to left; any
			// other or empty locale stays left to right.
			bool rightToLeft = false;
			string locale = NotificationManager.GetCurrentLocale();
			if (string.IsNullOrEmpty(locale) == false)
			{
				if (locale.Equals("ar") || locale.Equals("he"))
				{
					rightToLeft = true;
				}
			}

			// The dialog executable is expected next to this assembly, and its signature decides
			// between the custom dialog and the MessageBox fallback below.
			string dialogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SUMessageBox.exe";
			bool isValidate = ValidateEvritraSignature(dialogPath);
			bool cancelInDND = false;
			// Which Do Not Disturb setting applies depends on the resolved title. Titles that
			// match none of the four app constants never cancel for DND.
			if (detectDND)
			{
				if (appNameTemp == CURRENT_UAP_NAME)
				{
					cancelInDND = HypothesisSettings.GetInstance().CancelUpdateDueToDND;
				}
				else if (appNameTemp == CURRENT_LE_UAP_NAME)
				{
					// For the LE app, the DND setting only counts when this run came from a dock
					// attach, or when the defer-updates setting has no value.
					cancelInDND = HypothesisSettings.GetInstance().LE_CancelUpdateDueToDND && (_triggerType == TriggerType.DockAttachEvent || !_DeferUpdatesAgent.DeferUpdateEnabled.HasValue);
				}
				else if (appNameTemp == CURRENT_BAIYING_APP_NAME)
				{
					cancelInDND = HypothesisSettings.GetInstance().Baiying_CancelUpdateDueToDND;
				}
				else if (appNameTemp == CURRENT_LDM_APP_NAME)
				{
					// For the LDM app, the DND setting only counts when the defer-updates setting
					// has no value.
					cancelInDND = HypothesisSettings.GetInstance().LDO_CancelUpdateDueToDND && !_DeferUpdatesAgent.DeferUpdateEnabled.HasValue;
				}
			}

			if (isValidate)
			{
				using (ProcessUtil.ProcessLauncher launcher = new ProcessUtil.ProcessLauncher())
				{
					SUMessageBox.SUMessageBoxRequest request = new SUMessageBox.SUMessageBoxRequest()
					{
						Title = appNameTemp,
						Hint = hint,
						Message = message,
						Warning = warning,
						RightToLeft = rightToLeft,
                        CompanyName = _ADPolicyAgentWrapper.CompanyName,
                        CompanyLogoName = NotificationManager.GetCustomizedLogoName(new Common.IOWrappers.DirectoryWrapper()),
						AccCloseName = NotificationManager.GetStringFromNLSRepository("acc_close"),
						AccCompanyLogoName = NotificationManager.GetStringFromNLSRepository("acc_company_logo"),
						CancelInDND = cancelInDND,
						AutoClose = autoClose,
						PrimaryButton = hasRestartUpdate ? NotificationManager.GetStringFromNLSRepository("install_and_restart") : NotificationManager.GetStringFromNLSRepository("AU_INSTALL_NOW_TEXT")
					};

					// Only the LE app during an automatic update sends a badge request along with
					// the dialog.
					if (_triggerType == TriggerType.AutoUpdate && request.Title == CURRENT_LE_UAP_NAME)
					{
						request.AppServiceRequest = GetBadgeRequest();
					}

					// Each layout sets which extra buttons have text and whether the close button
					// shows. For example, YesNo adds only a "later" button and hides close, while
					// YesNoCancel adds both cancel and later and keeps close visible.
					switch (GetPopupButtonOption(supportDefer, supportLater))
					{
						case MessageBoxButtons.OK:
							request.IsCloseBtnVisible = false;
							break;
						case MessageBoxButtons.OKCancel:
							request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("CANCEL_TEXT");
							break;
						case MessageBoxButtons.YesNo:
							request.ThirdButton = NotificationManager.GetStringFromNLSRepository("later_text");
							request.IsCloseBtnVisible = false;
							break;
						case MessageBoxButtons.YesNoCancel:
							request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("CANCEL_TEXT");
							request.ThirdButton = NotificationManager.GetStringFromNLSRepository("later_text");
							break;
						// Any other layout gets a "No" secondary button and no close button.
						default:
							request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("NO_TEXT");
							request.IsCloseBtnVisible = false;
							break;
					}

					// The request is serialized to JSON and converted into a command-line argument
					// string for the dialog process.
					string arg = CovertJsonToAgrumentString(Newtonsoft.Json.JsonConvert.SerializeObject(request.ToJson()));

					var process = launcher.LaunchUserProcess(dialogPath, arg);

					_ = process.Handle; // return the handle for Process. To keep the process alive, must call Process.Handle first.

					// Blocks until the user answers or the dialog closes itself, so this method is
					// synchronous for as long as the dialog is on screen.
					process.WaitForExit();

					Int32 exitCode = process.ExitCode;

					// Any exit code outside the known dialog results is logged and the default
					// result is returned.
					if (!(exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.YES_OK) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.YES_OK_Cancel) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.YES_OK_Later) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.NO_Cancel) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.OK) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.Later) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.Launch) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.LaunchDone) ||
						  exitCode.Equals((Int32)SUMessageBox.Win32DialogResult.LaunchVUW)))
					{
						// Returns the initial NO_Cancel value, so callers treat an abnormal exit
						// like a cancel.
						LogUtil.Logger.Info("Popup Dialog Exit abnormal with ExitCode: " + exitCode);
						return result;
					}

					// After a confirmed install, the same executable is launched a second time
					// with a clear-badge request and awaited. Dock attach and run-once triggers
					// skip this step.
					if (exitCode == (Int32)SUMessageBox.Win32DialogResult.YES_OK)
					{
						if (_triggerType != TriggerType.DockAttachEvent && _triggerType != TriggerType.RunonceTask)
						{
							var clearbadgeRequest = GetClearBadgeRequest();
							arg = CovertJsonToAgrumentString(Newtonsoft.Json.JsonConvert.SerializeObject(clearbadgeRequest.ToJson()));
							process = launcher.LaunchUserProcess(dialogPath, arg);
							_ = process.Handle;
							process.WaitForExit();
							LogUtil.Logger.Info(string.Format("ClearBadges request sent by {0}, exit code:{1}", _triggerType, process.ExitCode));
						}
					}
					else
					{
						// For the main UAP app during an automatic update, declining or postponing
						// (Later, YES_OK_Later, NO_Cancel or OK) posts an "updates available"
						// notification to the notification center instead.
						if (_triggerType == TriggerType.AutoUpdate && request.Title == CURRENT_UAP_NAME)
						{
							switch (exitCode)
							{
								case (int)SUMessageBox.Win32DialogResult.Later:
								case (int)SUMessageBox.Win32DialogResult.YES_OK_Later:
								case (int)SUMessageBox.Win32DialogResult.NO_Cancel:
								case (int)SUMessageBox.Win32DialogResult.OK:
									if (SendAddNotificationRequest())
									{
										LogUtil.Logger.Info(string.Format("AddNotificationRequest sent by {0}, exit code: {1}", _triggerType, exitCode));
									}
									break;
							}
						}
					}
					// Known exit codes map straight onto the enum, since they were validated
					// against its members above.
					result = (SUMessageBox.Win32DialogResult)exitCode;

				}
			}
			else
			{
				// The fallback runs under impersonation so that the MessageBox, shown on the
				// default desktop, reaches the logged-on user.
				LogUtil.Logger.Warn("Certificate validation failed - " + dialogPath);
				using (ImpersonateHelper impersonateHelper = new ImpersonateHelper())
				{
					// Later is always turned off here because the native box has no "later"
					// button.
					MessageBoxButtons button = GetPopupButtonOption(supportDefer, false);
					DialogResult buttonSelected = MessageBox.Show(message, appNameTemp, button, MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
					// OK or Yes maps to Launch; every other choice, including closing the box,
					// maps to LaunchDone.
					result = (buttonSelected == DialogResult.OK || buttonSelected == DialogResult.Yes) ?
								 SUMessageBox.Win32DialogResult.Launch : SUMessageBox.Win32DialogResult.LaunchDone;
				}
			}

			return result;
		}

        /// <summary>
        /// Sends the notification request over the system update RPC client. It returns false when
        /// the reply cannot be read as a Response with ErrorCode 0; a null reply also counts as a
        /// failure, because null != 0.
        /// </summary>
        private bool SendAddNotificationRequest()
        {
            try
            {
				var request = ComposeAddNotificationRequest();
				var response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(_suRpcClient.MakeRequest(request));
				if (response?.ErrorCode != 0)
				{
					LogUtil.Logger.Warn(string.Format("Something went wrong when get AddNotificationResponse, ErrorCode: {0}, ErrorDesc: {1}.", response?.ErrorCode, response?.ErrorDesc));
					return false;
				}
            }
            catch (Exception e)
            {
				LogUtil.Logger.Warn($"Failed to send AddNotificationRequest: {e.Message}.");
			}
			
			return true;
		}

		/// <summary>
		/// Builds the JSON string for an Add-Notification command. The notification's title,
		/// content and button names come from the localized string repository, and a fresh GUID is
		/// placed in the notification id and in the launch parameters.
		/// </summary>
		private string ComposeAddNotificationRequest()
		{
			// Format for notification:
			// {"contractName":"NotificationCenter","commandName":"Add-Notification","parameterJsonString":"{\"Id\":\"3706C6B6-FC4A-4A7A-9570-5A2B52721A61\",\"Title\":\"There are Updates Available\",\"Content\":\"New driver, firmware, or BIOS updates are available for your device.\\nUsing the recommended Vantage version ensures your device is all up to date.\",\"Actions\":{\"Body\":{\"Param\":\"evritra-vantage3:system-updates?source=COMPANIONMESSAGE&cid=ww:apps:blegki&buttonClicked=Launch&activationType=protocol&notificationid=3706C6B6-FC4A-4A7A-9570-5A2B52721A61\"},\"Buttons\":[{\"Name\":\"Learn More\",\"Param\":\"evritra-vantage3:system-updates?source=COMPANIONMESSAGE&cid=ww:apps:blegki&buttonClicked=Content&activationType=protocol&notificationid=3706C6B6-FC4A-4A7A-9570-5A2B52721A61\"},{\"Name\":\"Dismiss\",\"Type\":\"background\",\"Param\":\"Notificationid=3706C6B6-FC4A-4A7A-9570-5A2B52721A61&buttonClicked=Dismiss&activationType=background\"}]}}"}

			var id = Guid.NewGuid();
			// The body action and the "learn more" button are protocol links into the app's
			// system-updates page, told apart only by their buttonClicked value. The dismiss
			// button is handled in the background.
			var aNRequest = new AddNotificationRequest
			{
				Id = id,
				Title = NotificationManager.GetStringFromNLSRepository("NEW_UPDATES_AVAILABLE_TITLE"),
				Content = NotificationManager.GetStringFromNLSRepository("NEW_UPDATES_AVAILABLE_CONTENT"),
				Actions = new WebAppNotificationActions()
				{
					Body = new WebAppNotificationAction()
					{
						Name = null,
						Param = $"evritra-vantage3:system-updates?source=COMPANIONMESSAGE&cid=ww:apps:blegki&buttonClicked=Launch&activationType=protocol&notificationid={id}",
					},
					Buttons = new List<WebAppNotificationAction>()
					{
						new WebAppNotificationAction()
						{
							Name= NotificationManager.GetStringFromNLSRepository("LEARN_MORE_TEXT"),
							Param = $"evritra-vantage3:system-updates?source=COMPANIONMESSAGE&cid=ww:apps:blegki&buttonClicked=Content&activationType=protocol&notificationid={id}"
						},
						new WebAppNotificationAction()
						{
							Name=NotificationManager.GetStringFromNLSRepository("DISMISS_TEXT"),
							Type = "background",
							Param = "Notificationid=3706C6B6-FC4A-4A7A-9570-5A2B52721A61&buttonClicked=Dismiss&activationType=background",
						},
					}
				}
			};
			// The notification is serialized twice: once as the payload string and again inside
			// the envelope, which names the NotificationCenter contract and the Add-Notification
			// command.
			var calcRequest = new CalcRequest()
			{
				Contract = "NotificationCenter",
				Command = "Add-Notification",
				Payload = JsonConvert.SerializeObject(aNRequest)
			};
			return JsonConvert.SerializeObject(calcRequest);
		}

        /// <summary>
        /// Runs at user logon. The add-in unloads at once when no supported app and no SU helper
        /// are installed. With no network, it only detects install state and may schedule a
        /// pending-update task. Otherwise it runs either the weekly schedule handler or
        /// CheckUpdateTasklist. Only the normal path waits five minutes before unloading.
        /// </summary>
        public async Task OnUserLoginEvent()
        {
            try
            {
                // Despite its name, this flag is true when any of Vantage, Vantage LE or Baiying
                // is installed, or when the machine is controlled by LDM.
                bool isLEPkgInstalled = Tvt.Util.EnvironmentUtilities.IsVantageInstalled() ||
						    Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled() ||
						    Tvt.Util.EnvironmentUtilities.IsBaiyingInstalled() ||
						    EnvironmentManager.Instance.IsControlledByLDM();
                if (isLEPkgInstalled == false)
                {
                    if (EnvironmentUtilities.IsSUHelperInstalled() == false)
                    {
                        LogUtil.Logger.Info("OnRegistryChangeEvent Vantage not installed!");
                        Set_IsInstancesRunning(false);
                        UnloadAddin(false);
                        return;
                    }
                }
                //begin AU workflow
                if (Get_IsInstancesRunning() == true)
                {
                    // Another run already holds the running flag, so this call returns without
                    // releasing keep-alive or unloading.
                    LogUtil.Logger.Info("userloginaction instances is running!");
                    return;
                }
                // Offline, the install state is still checked so that an interrupted update
                // (needDownload, downloading or installing) gets a one-time pending-update
                // schedule task to resume it later.
                if (isLEPkgInstalled == true && IsNetworkAvailable() == false)
                {
                    //if there isn't internet, we don't run at all
                    LogUtil.Logger.Info("OnUserLoginEvent internet is not connected start!");
                    AddinEnvironment.RequestKeepAlive();
                    UpateTaskListDataBase.Instance.BeginToDetectInstall(new detectInstallProgressDelegate(SystemUpdate_DetectInstallCallBack));
                    var task_stage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                    LogUtil.Logger.Info("OnUserLoginEvent get update task stage :" + task_stage);
                    if (Tvsu.Engine.UpdateTaskStage.needDownload.ToString() == task_stage ||
                       Tvsu.Engine.UpdateTaskStage.downloading.ToString() == task_stage ||
                       Tvsu.Engine.UpdateTaskStage.installing.ToString() == task_stage)
                    {
                        LogUtil.Logger.Info("OnUserLoginEvent Create PendingUpdateOnceScheduleTask!");
                        CreatePendingUpdateOnceScheduleTask();
                    }
                    LogUtil.Logger.Info("OnUserLoginEvent internet is not connected end!");
                    // The running flag is cleared and keep-alive is cancelled before unloading,
                    // matching the RequestKeepAlive call above.
                    Set_IsInstancesRunning(false);
                    CancelKeepAlive();
                    UnloadAddin(false);

                    return;
                }
                // Marks metrics from this run as started by logon.
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.FromLogon.ToString();
                
                // A weekly run that the record says was missed takes priority. The running flag is
                // cleared first so that OnScheduleEvent can claim it.
                if (isLEPkgInstalled == true && IsNeedRunScheduleTask())
                {
                    LogUtil.Logger.Info("There is possible schedule task missing, so try to run additional schedule task!");
                    Set_IsInstancesRunning(false);
                    await OnScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
                }
                else
                {
                    // Sets the running flag and requests keep-alive so that a second logon event
                    // returns early and the add-in stays loaded while pending tasks are checked.
                    Set_IsInstancesRunning(true);
                    AddinEnvironment.RequestKeepAlive();
                    await CheckUpdateTasklist();
                }

                //end AU workflow
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("userloginaction Exception: " + ex.ToString());
            }
            // Reached after either branch, or after an exception. The flag is always cleared here,
            // even though only one branch set it.
            Set_IsInstancesRunning(false);
            LogUtil.Logger.Info("OnUserLoginEvent wait 5 minutes to unload.");
            // Waits five minutes (5 × 60 × 1000 ms) before cancelling keep-alive and unloading.
            await Task.Delay(5 * 60 * 1000);
            CancelKeepAlive();
            UnloadAddin(false);
        }

        // Any schedule run after the last recorded schedule run time indicates schedule task possibly missing
        // Return false if last record schedule run time missing
        private bool IsNeedRunScheduleTask()
        {
            // Default scenario no need to run additional schedule task
            bool result = false;
            // The recorded time comes from HKLM "LastScheduleRunning" under the add-in's
            // WOW6432Node key. Parse errors and Task Scheduler errors are swallowed, which leaves
            // the result false.
            try
            {
                // Last record schedule run time from registry
                string lastRecordScheduleRunTime = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning");
                // if last run time missing in registry, then no need to run
                if (string.IsNullOrEmpty(lastRecordScheduleRunTime))
                {
                    return false;
                }
                // DateTime.Parse uses the current culture, so the stored string must be in a
                // format that culture can read.
                DateTime lastRun = DateTime.Parse(lastRecordScheduleRunTime);

                // If the weekly task is not registered, nothing can have been missed and the
                // result stays false.
                if (Tool_Schedule.IsExists(_ScheduleWeeklyTaskName, _ScheduleTaskPath))
                {
                    IRegisteredTaskCollection allTaskCollection = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (allTaskCollection != null)
                    {
                        // The Task Scheduler collection is indexed from 1, so the loop runs from 1
                        // to Count inclusive.
                        for (int i = 1; i <= allTaskCollection.Count; i++)
                        {
                            IRegisteredTask irTask = allTaskCollection[i];
                            if (irTask.Name.Equals(_ScheduleWeeklyTaskName))
                            {

                                DateTime lastScheduleRunTime = irTask.LastRunTime;
                                LogUtil.Logger.Info("Found last record schedule run time is " + lastRun.ToString("s") + ", last schedule run time is " + lastScheduleRunTime.ToString("s"));

                                // Example: recorded 09:00, task LastRunTime 10:00. The scheduler
                                // ran after the last recorded handling, so a run may have been
                                // missed and this returns true. If the recorded time is equal or
                                // later, it returns false.
                                if (lastScheduleRunTime > lastRun)
                                {
                                    LogUtil.Logger.Info("Last record schedule run time is early than last schedule run time. Possible missing schedule task.");
                                    result = true;
                                }
                                break;
                            }
                        }
                    }
                }

            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the weekly task exists, the recorded time is in the past and that
        /// time is strictly later than the task's LastRunTime. Any exception is logged and gives
        /// false.
        /// </summary>
        private bool WeeklyTaskHasRun()
        {
            bool result = false;
            try
            {
                IRegisteredTask weeklyScheduleTask = _ScheduleUpdateAgent.GetWeeklyScheduleTask();
                if (weeklyScheduleTask != null)
                {
                    string lastScheduleRunning = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning");
                    if (!string.IsNullOrEmpty(lastScheduleRunning))
                    {
                        DateTime lastRun = DateTime.Parse(lastScheduleRunning);

                        DateTime now = DateTime.Now;
                        LogUtil.Logger.Info("The current time is " + now.ToString("s"));

                        // A recorded time in the future is treated as invalid and leaves the
                        // result false.
                        if (now > lastRun)
                        {
							DateTime lastScheduleRunTime = weeklyScheduleTask.LastRunTime;
                            LogUtil.Logger.Info("Last recorded run time of weekly task is " + lastRun.ToString("s") + ", last weekly schedule run time is " + lastScheduleRunTime.ToString("s"));

                            // Example: recorded 10:05, task LastRunTime 10:00 gives true, because
                            // the handling was recorded after the scheduler's last start. Recorded
                            // 09:00 with the same LastRunTime gives false.
                            if (lastRun > lastScheduleRunTime)
							{
                                LogUtil.Logger.Info("The last recorded run time is later than the last schedule run time");
                                result = true;
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Info("The last recorded run time is invalid because it is later than the current time.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("Exception when checking if weekly task has run: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Sends a zero-percent progress message that matches the stored stage: download progress
        /// for downloading, install progress for installing. Other stages send nothing.
        /// </summary>
        private void ReportProgressByStage()
        {
            var taskStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
            LogUtil.Logger.Info("ReportProgressByStage get stage is " + taskStage);
            if (Tvsu.Engine.UpdateTaskStage.downloading.ToString() == taskStage)
            {
                var resp = GetCurrentStatusResponse();
                // A download progress message is only sent when no current status response exists,
                // so a live status is not overwritten with 0.
                if (resp is null)
                {
                    var infoResponse = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.DownloadProgressResponse();

                    // TotalNumber is the count of update status entries as a string. It is null
                    // when the list is null.
                    infoResponse.TotalNumber = UpateTaskListDataBase.Instance.GetUpdateStatusList()?.Length.ToString();

                    SendSystemUpdateStatusResponse(PROGRESS_TYPE.DownloadProgress, "0", null, infoResponse);
                }
            }
            else if (Tvsu.Engine.UpdateTaskStage.installing.ToString() == taskStage)
            {
                var infoResponse = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgressResponse();

                SendSystemUpdateStatusResponse(PROGRESS_TYPE.InstallProgress, "0", null, null, infoResponse);
            }
        }

        /// <summary>
        /// Resumes interrupted work after detecting what was installed. It re-entrant calls return
        /// at once while IsCheckUpdateTaskRunning is set. A downloading or installing stage resumes
        /// through DownloadAndInstallAction as a PendingTask trigger. Finished or needDownload
        /// stages are reset to None.
        /// </summary>
        public async Task CheckUpdateTasklist(Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            if (IsCheckUpdateTaskRunning)
            {
                return;
            }

            try
            {
                bool is_production_package = false;
                // Stores the current Vantage version globally before the stage logic, which may
                // depend on it.
                EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref is_production_package);

                // When the app cannot show real results, history is written here after restart.
                if (!EnvironmentManager.Instance.IsShowRealResultSupported)
                {
                    UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();
                }

                IsCheckUpdateTaskRunning = true;
				// Resets the cached install percentage so that progress reported in this pass
				// starts from 0.
				UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
				// Progress is reported unless the only entries left are pending detect-install
				// ones; the detect-install flag forces reporting anyway.
				bool isReportProgress = !UpateTaskListDataBase.Instance.IsOnlyExistPendingDetectInstallPendingStatus() || UpateTaskListDataBase.IsDetectInstallFlag;
                if (isReportProgress)
                {
                    LogUtil.Logger.Info("CheckUpdateTasklist report progress by stage before detect install.");
                    ReportProgressByStage();
                }

                // Detection must run before the stage is re-read, because it can move the stored
                // stage. That is why the stage is logged and reported a second time after it.
                UpateTaskListDataBase.Instance.BeginToDetectInstall(new detectInstallProgressDelegate(SystemUpdate_DetectInstallCallBack));
                var task_stage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                LogUtil.Logger.Info("CheckUpdateTasklist after detect install get stage is " + task_stage);
                if (isReportProgress)
                {
                    LogUtil.Logger.Info("CheckUpdateTasklist report progress by stage after detect install.");
                    ReportProgressByStage();
                }

                // With no active task, any leftover BITS download jobs are cleared.
                if (Tvsu.Engine.UpdateTaskStage.None.ToString() == task_stage)
                {
                    BITSDownloader.ClearAllJobs();
                }

                if (Tvsu.Engine.UpdateTaskStage.downloading.ToString() == task_stage ||
                    Tvsu.Engine.UpdateTaskStage.installing.ToString() == task_stage)
                {
                    // An empty or missing pending list ends the pass without resuming. The running
                    // flag is cleared first because this return skips the reset at the end.
                    string[] pendingUpdateList = UpateTaskListDataBase.Instance.GetTaskPendingUpdateList();
                    if (pendingUpdateList == null || pendingUpdateList.Length == 0)
                    {
                        IsCheckUpdateTaskRunning = false;
                        return;
                    }

                    // The pending ids are refreshed before resuming; nothing is resumed if the
                    // refresh returns no entries.
                    var refreshedList = await GetRefreshedPendingUpdateList(pendingUpdateList);
                    if (refreshedList != null && refreshedList.Length > 0)
                    {
                        // DownloadBeforeConfirm comes from the AD policy wrapper and is passed
                        // through as the last argument.
                        await DownloadAndInstallAction(refreshedList, false, false, systemUpdateOptions, false, TriggerType.PendingTask, false, _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                    }
                }
                else if (Tvsu.Engine.UpdateTaskStage.needDownload.ToString() == task_stage ||
                         Tvsu.Engine.UpdateTaskStage.finishedInstall.ToString() == task_stage ||
                         Tvsu.Engine.UpdateTaskStage.finishedForceInstall.ToString() == task_stage)
                {
                    // needDownload is reset to None here alongside the finished stages, so an
                    // un-started download is not resumed by this path.
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception: CheckUpdateTasklist " + ex.Message);
            }
            // Cleared after the try, so an exception inside still releases the guard.
            IsCheckUpdateTaskRunning = false;
        }

        /// <summary>
        /// Sorts pending update ids by reboot type. The ref flags are only ever set to true, so
        /// callers must initialize them. The returned dictionary is the plugin database's full
        /// update map, not a filtered one. Ids missing from that map are ignored.
        /// </summary>
        public Dictionary<string, Update> SeparateListByRebootType(string[] pendinglist, ref string[] normalupdatelist, ref bool hasRebootDelayed, ref bool hasForceReboot, ref bool hasRestartUpdate)
        {
            Dictionary<string, Update> atomsToInstall = new Dictionary<string, Update>();
            Dictionary<Update, string> installedissues = new Dictionary<Update, string>();
            try
            {
                bool _hasForceReboot = false;
                // Fills both dictionaries from the plugin database; only atomsToInstall is used
                // after this.
                PluginDataBase.Instance.GetPluginDataBase(ref atomsToInstall, ref installedissues);
                ArrayList normallist = new ArrayList();

                foreach (var pendingId in pendinglist)
                {
                    if (atomsToInstall.ContainsKey(pendingId))
                    {
                        Update upd = atomsToInstall[pendingId];
                        // Force-reboot updates never go into the normal list. Each one sets
                        // hasForceReboot, and the first one also sets hasRestartUpdate.
                        if (upd.Package.Reboot != null && upd.Package.Reboot.Type == RebootType.pkgRebootTypeForce )
                        {
                            hasForceReboot = true;
                            // The local _hasForceReboot makes hasRestartUpdate get set only on the
                            // first force-reboot update met in this call.
                            if (upd.Package.Reboot.Type == RebootType.pkgRebootTypeForce && _hasForceReboot == false)
                            {
                                hasRestartUpdate = true;
                            }
                            _hasForceReboot = true;

                            continue;
                        }
                        
                        // Delayed-reboot updates set hasRebootDelayed and join the normal list
                        // only when NoReboot is set.
                        if (upd.Package.Reboot != null && upd.Package.Reboot.Type == RebootType.pkgRebootTypeDelayed)
                        {
                            hasRebootDelayed = true;
                            if (NoReboot)
                            {
                                normallist.Add(pendingId);
                            }
                        }
                        else if (!FilterCoreqReboot(upd))
                        {
                            // Updates with no reboot of their own join the normal list only if
                            // none of their co-requisites, checked recursively, needs a reboot.
                            normallist.Add(pendingId);
                        }
                    }
                }

                // On an exception before this line, normalupdatelist keeps the caller's value.
                normalupdatelist = normallist.ToArray(typeof(string)) as string[];
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SeparateListByRebootType exception: " + ex.Message);
            }

            // Returned even after an exception, possibly partly filled or empty.
            return atomsToInstall;
        }

        /// <summary>
        /// Returns true if any co-requisite at any depth has a Delayed, Force or Required reboot
        /// type. A co-requisite that itself needs a reboot is not searched further.
        /// </summary>
        private bool FilterCoreqReboot(Update upd)
        {
            var hasReboot = false;
            // The detector is loaded on demand, because co-requisites are only known once it
            // exists. This mutates the update passed in.
            if (upd.Detector is null)
            {
                upd.LoadUpdateDetector(false);
            }
            if (upd.Detector != null && upd.Detector.CoreqUpdates != null)
            {
                foreach (var coreq_upd in upd.Detector.CoreqUpdates)
                {
                    // Example: A has co-requisite B with no reboot, and B has co-requisite C with
                    // Required. Then B's recursion returns true and A is reported as needing a
                    // reboot.
                    if (coreq_upd.Package.Reboot != null && (coreq_upd.Package.Reboot.Type == RebootType.pkgRebootTypeDelayed || coreq_upd.Package.Reboot.Type == RebootType.pkgRebootTypeForce || coreq_upd.Package.Reboot.Type == RebootType.pkgRebootTypeRequired))
                    {
                        hasReboot = true;
                        continue;
                    }
                    // Results are OR-ed, so one true co-requisite is enough; later ones are still
                    // visited.
                    hasReboot |= FilterCoreqReboot(coreq_upd);
                }
            }

            return hasReboot;
        }
    }
}
