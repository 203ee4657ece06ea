/*
 * Manages Windows Task Scheduler entries from command-line verbs, with Execute routing the first
 * argument to a method that either toggles an existing task or rebuilds one from an XML template.
 * A rebuild copies a signed template from a folder beside the running assembly into a shared
 * session folder and checks its signature with XMLFileValidator. It then removes the Signature
 * element, writes times, days and a reg.exe action, saves the file, and registers it through
 * schtasks.exe /Create /XML after deleting any task of the same name. Enabling, disabling and
 * condition changes go through the TaskService wrapper instead. Tool_Schedule separately lists and
 * searches the tasks in one folder through the Task Scheduler COM interface.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using TrustStatus = Evritra.CertificateValidation.TrustStatus;

namespace ConfigScheduledTask
{
    /// <summary>
    /// All members are static, so every verb shares the path fields and the argument holders below.
    /// </summary>
    public class ConfigScheduledTask
    {
        /// <summary>
        /// Template paths are resolved against the directory of the running assembly, so the
        /// ConfigScheduleTemplate folder must sit next to it. These files are only copied, never
        /// written.
        /// </summary>
        private static string XMLPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ConfigScheduleTemplate\\TVSUUpdateTask.xml";
        private static string XMLWeeklyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ConfigScheduleTemplate\\TVSUUpdateTask_Weekly.xml";
        private static string XMLOncePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ConfigScheduleTemplate\\TVSUUpdateTask_Once.xml";
        /// <summary>
        /// Working copies live in the shared session folder, and each rebuild overwrites its copy
        /// before editing it. These initializers call GetAppDataFolder before the initializer of
        /// appDataFoler has run.
        /// </summary>
        private static string tempXMLPath = GetAppDataFolder() + "TVSUUpdateTask.xml";
        private static string tempWeeklyXMLPath = GetAppDataFolder() + "TVSUUpdateTask_Weekly.xml";
        private static string tempOnceXMLPath = GetAppDataFolder() + "TVSUUpdateTask_Once.xml";
        /// <summary>
        /// schtasks.exe is launched by its full path in the system directory, not looked up through
        /// PATH.
        /// </summary>
        static string schtaskFile = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        /// <summary>
        /// Holders for the arguments parsed by Execute. They are only assigned there and passed
        /// straight on, so they keep the last command's values for the life of the process.
        /// </summary>
        static string strDate = string.Empty;
        static string strTime = string.Empty;
        static string strEnabled = string.Empty;
        static string strParameter = string.Empty;

        /// <summary>
        /// Verb strings are compared against the upper-cased first argument in Execute, so they
        /// must stay upper case to match.
        /// </summary>
        public const string ENABLED_RUN_ONCE_SCHEDULER_NAME = "ENABLERUNONCE";
        public const string DISABLED_RUN_ONCE_SCHEDULER_NAME = "DISABLERUNONCE";
        public const string CREATE_ONCE_TASK_NAME = "CREATEONCE";
        /// <summary>
        /// Task Scheduler path of the one-shot task. Backslashes separate folders, and the last
        /// segment is the task name.
        /// </summary>
        public const string RUN_ONCE_SCHEDULER_PATH = "Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask_Once";
        private const string WEEKLYTASK_TASKFULLPATH = @"Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_WeeklyTask";
        private const string DEFERTASK_TASKFULLPATH = @"Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_DeferTask";

        /// <summary>
        /// Takes the verb from args[0], matched case-insensitively through ToUpper. For CREATE,
        /// CREATEWEEK and UPDATE it also reads time, date and a third value from args[1] to
        /// args[3]. Example: "createweek &lt;time&gt; Monday true" becomes CREATEWEEK and calls
        /// CreateWeeklyScheduleTask with that time, the day element name Monday and the Enabled
        /// text true. Unknown verbs match no case and do nothing.
        /// </summary>
        public static void Execute(string[] args)
        {
            // The session folder is created before any verb is handled, because every rebuild
            // copies its template into it and File.Copy needs the directory to exist.
            if (!Directory.Exists(ConfigScheduledTask.GetAppDataFolder()))
            {
                Directory.CreateDirectory(ConfigScheduledTask.GetAppDataFolder());
            }

            LogUtil.Logger.Info(string.Format("ConfigScheduledTask Execute start"));

            // Null or empty arguments end the call after the start log line, and no task is
            // touched.
            if (args == null || args.Length < 1)
            {
                return;
            }

            switch (args[0].ToUpper())
            {
                case "CREATE":
                    {
                        strTime = args[1];
                        strDate = args[2];
                        strParameter = args[3];
                        ConfigScheduledTask.CreateScheduler(strTime, strDate, strParameter);
                        break;
                    }
                case "CREATEWEEK":
                    {
                        strTime = args[1];
                        strDate = args[2];
                        strEnabled = args[3];
                        ConfigScheduledTask.CreateWeeklyScheduleTask(strTime, strDate, strEnabled);
                        break;
                    }
                case CREATE_ONCE_TASK_NAME:
                    {
                        ConfigScheduledTask.CreateOnceScheduleTask();
                        break;
                    }
                case "DISABLE":
                    {
                        ConfigScheduledTask.DisableScheduler();
                        break;
                    }
                case "ENABLE":
                    {
                        ConfigScheduledTask.EnableScheduler();
                        break;
                    }
                case "DELETE_LEGACY_TASKS":
                    {
                        ConfigScheduledTask.DeleteLegacyTasks();
                        break;
                    }
                case "UPDATE":
                    {
                        strTime = args[1];
                        strDate = args[2];
                        strParameter = args[3];

                        ConfigScheduledTask.UpdateScheduler(strTime, strDate, strParameter);
                        break;
                    }
                case ENABLED_RUN_ONCE_SCHEDULER_NAME:
                    {
                        ConfigScheduledTask.EnableRunOnceScheduler();
                        break;
                    }
                case DISABLED_RUN_ONCE_SCHEDULER_NAME:
                    {
                        ConfigScheduledTask.DisableRunOnceScheduler();
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs schtasks.exe hidden with the given arguments and blocks until it exits. The exit
        /// code is not read, so deleting a task that does not exist does not stop the step that
        /// follows. Only a failure to start the process is logged.
        /// </summary>
        private static void runSchtask(string args)
        {
            try
            {
                LogUtil.Logger.Info("Begin schtask, arg: " + args);

                ProcessStartInfo processInfo = new ProcessStartInfo();
                Process process = new Process();
                processInfo.FileName = schtaskFile;
                processInfo.Arguments = args;
                processInfo.CreateNoWindow = true;
                processInfo.UseShellExecute = false;

                process.StartInfo = processInfo;
                // WaitForExit keeps the calls in sequence, so a /delete finishes before the
                // following /Create starts.
                process.Start();
                process.WaitForExit();

                process.Close();
                LogUtil.Logger.Info("End schtask.");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Run schtask error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the old one-shot task, prepares a fresh XML, then registers it. The /F flag on
        /// /Create also overwrites any entry that is still present.
        /// </summary>
        public static void CreateOnceScheduleTask()
        {
            runSchtask("/delete /tn \"" + RUN_ONCE_SCHEDULER_PATH + "\" /f");
            UpdateOnceXml();
            runSchtask("/Create /TN \"" + RUN_ONCE_SCHEDULER_PATH + "\" /XML \"" + tempOnceXMLPath + "\" /F");
        }

        /// <summary>
        /// Builds the one-shot task XML at tempOnceXMLPath from the signed template. If the
        /// signature check fails, it deletes the copy instead.
        /// </summary>
        public static void UpdateOnceXml()
        {
            try
            {
                File.Copy(XMLOncePath, tempOnceXMLPath, true);
                if (File.Exists(tempOnceXMLPath))
                {
                    string tempOnceXMLString = File.ReadAllText(tempOnceXMLPath, Encoding.UTF8);
                    XMLFileValidator validator = new XMLFileValidator();

                    // Whitespace is preserved so that the saved file keeps the template's layout.
                    XmlDocument temponceXmlDoc = new XmlDocument
                    {
                        PreserveWhitespace = true
                    };
                    // With XmlResolver set to null, external resources referenced by the template
                    // are not fetched while loading.
                    temponceXmlDoc.XmlResolver = null;
                    temponceXmlDoc.LoadXml(tempOnceXMLString);

                    // Only a template whose trust status is exactly Valid is edited. Any other
                    // status deletes the working copy, so the /Create that follows has no file to
                    // read.
                    bool isValid = (validator.GetTrustStatus(temponceXmlDoc) == TrustStatus.Valid);

                    if (isValid)
                    { 
                        XmlElement root = temponceXmlDoc.DocumentElement;

                        // The Signature child is dropped from the root before the task values
                        // change, so the saved file holds only the task definition.
                        foreach (XmlNode node in root.ChildNodes)
                        {
                            if (node.Name == "Signature")
                            {
                                node.ParentNode.RemoveChild(node);
                            }
                        }

                        // The task schema uses a default namespace, so XPath needs a prefix bound
                        // to it, and ns is that prefix.
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(temponceXmlDoc.NameTable);
                        nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                        // Example: run at 10:00, the start becomes 10:05 and the end boundary
                        // 22:05. Both are written in the sortable "s" form yyyy-MM-ddTHH:mm:ss,
                        // with no time zone.
                        DateTime datetime1 = DateTime.Now;
                        datetime1 = datetime1.AddMinutes(5);
                        string time = datetime1.ToString("s");


                        DateTime datetime2 = datetime1.AddHours(12);
                        string enddatetime = datetime2.ToString("s");

                        // If any of these elements is missing, SelectSingleNode returns null and
                        // the assignment throws. The catch below then ends the method before the
                        // copy is saved.
                        root.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", nsmgr).InnerText = time;
                        root.SelectSingleNode("//ns:Task//ns:Triggers//ns:TimeTrigger//ns:StartBoundary", nsmgr).InnerText = time;
                        root.SelectSingleNode("//ns:Task//ns:Triggers//ns:TimeTrigger//ns:EndBoundary", nsmgr).InnerText = enddatetime;
                        root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", nsmgr).InnerText = "%windir%\\System32\\reg.exe";
                        // The action writes start = 2 under the scheduler key in the 32-bit
                        // registry view. The weekly task writes 1 instead.
                        root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", nsmgr).InnerText = "add hklm\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler  /v start /t reg_dword /d 2 /f /reg:32";

                        temponceXmlDoc.Save(tempOnceXMLPath);
                    }
                    else
                    {
                        File.Delete(tempOnceXMLPath);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Follows the same delete, rebuild and create order as the one-shot task, then reapplies
        /// the default conditions. Because this is the weekly task name, that also sets its random
        /// delay to zero.
        /// </summary>
        public static void CreateWeeklyScheduleTask(string time, string date, string enabled)
        {
            runSchtask("/delete /tn \"" + WEEKLYTASK_TASKFULLPATH + "\" /f");
            UpdateWeeklyXml(time, date, enabled);
            runSchtask("/Create /TN \"" + WEEKLYTASK_TASKFULLPATH + "\" /XML \"" + tempWeeklyXMLPath + "\" /F");
            UpdateScheduleTaskConditions(WEEKLYTASK_TASKFULLPATH);
        }

        /// <summary>
        /// time becomes both the registration date and the start boundary, date is the element name
        /// of a week day, and enabled is the raw text for Settings Enabled.
        /// </summary>
        public static void UpdateWeeklyXml(string time, string date, string enabled)
        {
            try
            {
                File.Copy(XMLWeeklyPath, tempWeeklyXMLPath, true);
                if (File.Exists(tempWeeklyXMLPath))
                {
                    string tempWeeklyXMLString = File.ReadAllText(tempWeeklyXMLPath, Encoding.UTF8);
                    XMLFileValidator validator = new XMLFileValidator();

                    XmlDocument tempweekXmlDoc = new XmlDocument
                    {
                        PreserveWhitespace = true
                    };
                    tempweekXmlDoc.XmlResolver = null;
                    tempweekXmlDoc.LoadXml(tempWeeklyXMLString);

                    bool isValid = (validator.GetTrustStatus(tempweekXmlDoc) == TrustStatus.Valid);

                    if (isValid)
                    {
                        XmlElement root = tempweekXmlDoc.DocumentElement;

                        foreach (XmlNode node in root.ChildNodes)
                        {
                            if (node.Name == "Signature")
                            {
                                node.ParentNode.RemoveChild(node);
                            }
                        }

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(tempweekXmlDoc.NameTable);
                        nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                        root.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", nsmgr).InnerText = time;
                        root.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:StartBoundary", nsmgr).InnerText = time;
                        // The first child of ScheduleByWeek is emptied in place and given one new
                        // element named by date. Example: date Monday leaves that child holding a
                        // single empty Monday element.
                        XmlNode convert = root.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:ScheduleByWeek", nsmgr).FirstChild;
                        // The day element is created in the task namespace so that it belongs to
                        // the same schema as its siblings.
                        XmlElement newDay = tempweekXmlDoc.CreateElement(date, "http://schemas.microsoft.com/windows/2004/02/mit/task");
                        // When ScheduleByWeek has no child, nothing is replaced and the template's
                        // day stays as it was.
                        convert?.RemoveAll();
                        if (convert == null)
                        { }
                        else
                        {
                            convert.AppendChild(newDay);
                        }
                        root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", nsmgr).InnerText = "%windir%\\System32\\reg.exe";
                        root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", nsmgr).InnerText = "add hklm\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler  /v start /t reg_dword /d 1 /f /reg:32";
                        // enabled is copied verbatim, so callers pass the schema's boolean text,
                        // such as true or false.
                        root.SelectSingleNode("//ns:Task//ns:Settings//ns:Enabled", nsmgr).InnerText = enabled;

                        tempweekXmlDoc.Save(tempWeeklyXMLPath);
                    }
                    else
                    {
                        File.Delete(tempWeeklyXMLPath);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds the monthly task by deleting it, regenerating the XML from the arguments, and
        /// registering the file.
        /// </summary>
        public static void CreateScheduler(string time, string date, string parameter)
        {
            runSchtask("/delete /tn \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask\" /f");
            ConfigScheduledTask.UpdateXML(time, date, parameter);
            LogUtil.Logger.Info(string.Format("UpdateXML(time, date, parameter)"));
            runSchtask("/Create /TN \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask\" /XML \"" + tempXMLPath + "\" /F");
        }

        /// <summary>
        /// Works like CreateScheduler, except the XML is generated before the old task is deleted,
        /// so the template work happens while the previous task still exists.
        /// </summary>
        public static void UpdateScheduler(string time, string date, string parameter)
        {
            UpdateXML(time, date, parameter);
            runSchtask("/delete /tn \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask\" /f");
            runSchtask("/Create /TN \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask\" /XML \"" + tempXMLPath + "\" /F");
        }

        /// <summary>
        /// Removes the monthly task and the older weekly task name. The task at
        /// WEEKLYTASK_TASKFULLPATH has a different name and is left alone.
        /// </summary>
        public static void DeleteLegacyTasks()
        {
            runSchtask("/delete /tn \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask\" /f");
            runSchtask("/delete /tn \"Evritra\\Vantage\\Schedule\\EvritraSystemUpdateAddin_TVSUUpdateTask_Weekly\" /f");
        }

        /// <summary>
        /// Disables the weekly and defer tasks, and each one also gets its conditions reset to the
        /// defaults.
        /// </summary>
        public static void DisableScheduler()
        {
            EnableWeeklyScheduler(false);
            EnableDeferScheduler(false);
        }

        public static void EnableScheduler()
        {
            EnableWeeklyScheduler(true);
            EnableDeferScheduler(true);
        }

        /// <summary>
        /// This function will set all settings of scheduler defaults to the values provided.
        /// </summary>
        /// <param name="taskFullPath"></param>
        /// <param name="disallowStartIfOnBatteries"></param>
        /// <param name="stopIfGoingOnBatteries"></param>
        /// <param name="runOnlyIfNetworkAvailable"></param>
        /// <param name="randomDelay"></param>
        /// <param name="runImmediatelyIfMiss"></param>
        public static void UpdateScheduleTaskConditions(string taskFullPath, bool disallowStartIfOnBatteries = true, bool stopIfGoingOnBatteries = true, bool runOnlyIfNetworkAvailable = true, bool randomDelay = false, bool runImmediatelyIfMiss = true)
        {
            // The task is looked up by its full folder path. A missing task is only logged, so
            // calling this before the task exists changes nothing.
            using (TaskService ts = new TaskService())
            {
                using (Task taskToChangeStatus = ts.GetTask(taskFullPath))
                {
                    if (taskToChangeStatus != null)
                    {
                        UpdateTaskConditions(taskToChangeStatus, disallowStartIfOnBatteries, stopIfGoingOnBatteries, runOnlyIfNetworkAvailable, randomDelay, runImmediatelyIfMiss);
                        LogUtil.Logger.Info(string.Format("UpdateScheduleTaskConditions - Task " + taskFullPath + " conditions were updated"));
                    }
                    else
                    {
                        LogUtil.Logger.Info(string.Format("UpdateScheduleTaskConditions - " + taskFullPath + " was not found!"));
                    }
                }
            }
        }

        /// <summary>
        /// This function checks if plugin's last run date is equals to old date. We set this date for run once sceduler, 
        /// every time right before running it.
        /// </summary>
        /// <param name="taskFullPath">the ui plugin one interval refresh scheduler path</param>
        /// <returns></returns>
        public static bool PluginRunOnceTaskExistsAndNeverRan(string taskFullPath)
        {
            using (TaskService ts = new TaskService())
            {
                using (Task taskToChangeStatus = ts.GetTask(taskFullPath))
                {
                    if (taskToChangeStatus != null)
                    {
                        // Returns true only when the task exists and its last run year equals
                        // 1999. A missing task or any other year gives false.
                        if (taskToChangeStatus.LastRunTime.Year == 1999)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        private static void UpdateScheduleTaskStatus(string taskFullPath, bool statusToSet)
        {
            using (TaskService ts = new TaskService())
            {
                using (Task taskToChangeStatus = ts.GetTask(taskFullPath))
                {
                    if (taskToChangeStatus != null)
                    {
                        // The log reads Enabled back after the assignment, so it records the value
                        // the task reports.
                        taskToChangeStatus.Enabled = statusToSet;
                        LogUtil.Logger.Info(string.Format("UpdateScheduleTaskStatus - Task " + taskFullPath + " status was changed to: " + (taskToChangeStatus.Enabled ? "enabled" : "disabled")));
                    }
                    else
                    {
                        LogUtil.Logger.Info(string.Format("UpdateScheduleTaskStatus - " + taskFullPath + " was not found!"));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the battery, network, start-when-available and random delay settings to the task and registers the changes.
        /// </summary>
        /// <param name="taskToChangeStatus"></param>
        /// <param name="disallowStartIfOnBatteries"></param>
        /// <param name="stopIfGoingOnBatteries"></param>
        /// <param name="runOnlyIfNetworkAvailable"></param>
        /// <param name="randomDelay"></param>
        /// <param name="runImmediatelyIfMiss"></param>
        /// <returns></returns>

        public static Task UpdateTaskConditions(Task taskToChangeStatus, bool disallowStartIfOnBatteries, bool stopIfGoingOnBatteries, bool runOnlyIfNetworkAvailable, bool randomDelay = false, bool runImmediatelyIfMiss = true)
        {
            // These changes go to the task definition and take effect only through RegisterChanges
            // at the end.
            taskToChangeStatus.Definition.Settings.DisallowStartIfOnBatteries = disallowStartIfOnBatteries;
            taskToChangeStatus.Definition.Settings.StopIfGoingOnBatteries = stopIfGoingOnBatteries;
            taskToChangeStatus.Definition.Settings.RunOnlyIfNetworkAvailable = runOnlyIfNetworkAvailable;
            taskToChangeStatus.Definition.Settings.StartWhenAvailable = runImmediatelyIfMiss;
            foreach (Trigger t in taskToChangeStatus.Definition.Triggers)
            {
                // Reflection is used because not every trigger type has a RandomDelay property,
                // and triggers without a TimeSpan RandomDelay are skipped. Only the weekly task
                // name, compared ignoring case, has its delay changed.
                var prop = t.GetType().GetProperty("RandomDelay");
                if (prop != null && prop.PropertyType == typeof(TimeSpan) && String.Equals(taskToChangeStatus.Name, "EvritraSystemUpdateAddin_WeeklyTask", StringComparison.OrdinalIgnoreCase))
                {
                    if (randomDelay)
                    {
                        // Example: randomDelay true gives each such trigger a random delay of up
                        // to 90 minutes. False sets it to zero, which removes any delay the
                        // template carried.
                        prop.SetValue(t, TimeSpan.FromMinutes(90));
                    }
                    else
                    {
                        prop.SetValue(t, TimeSpan.Zero);
                    }
                }
            }
            // Returns the same task instance it was given, now registered with the new settings.
            taskToChangeStatus.RegisterChanges();
            return taskToChangeStatus;
        }

        /// <summary>
        /// Unlike the once and weekly builders, this method has no catch, so a missing template or
        /// bad XML throws to the caller. Its reg.exe arguments come from parameter rather than
        /// being fixed.
        /// </summary>
        public static void UpdateXML(string time, string date, string parameter)
        {
            LogUtil.Logger.Info(string.Format("XMLPath in {0}", XMLPath));
            LogUtil.Logger.Info(string.Format("tempXMLPath in {0}", tempXMLPath));

            File.Copy(XMLPath, tempXMLPath, true);

            if (File.Exists(tempXMLPath))
            {
                string tempXMLString = File.ReadAllText(tempXMLPath, Encoding.UTF8);
                XMLFileValidator validator = new XMLFileValidator();

                XmlDocument tempXmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };
                tempXmlDoc.XmlResolver = null;
                tempXmlDoc.LoadXml(tempXMLString);

                bool isValid = (validator.GetTrustStatus(tempXmlDoc) == TrustStatus.Valid);

                if (isValid)
                {
                    XmlElement root = tempXmlDoc.DocumentElement;

                    foreach (XmlNode node in root.ChildNodes)
                    {
                        if (node.Name == "Signature")
                        {
                            node.ParentNode.RemoveChild(node);
                        }
                    }

                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(tempXmlDoc.NameTable);
                    nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                    root.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", nsmgr).InnerText = time;
                    root.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:StartBoundary", nsmgr).InnerText = time;
                    // date is written as the Day under DaysOfMonth, so it is the monthly trigger's
                    // day number as text.
                    root.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:ScheduleByMonth//ns:DaysOfMonth//ns:Day", nsmgr).InnerText = date;
                    root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", nsmgr).InnerText = "%windir%\\System32\\reg.exe";
                    root.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", nsmgr).InnerText = parameter;

                    tempXmlDoc.Save(tempXMLPath);
                }
                else
                {
                    File.Delete(tempXMLPath);
                }
            }
        }





        // 把数据存储到同一个地址。
        public static string GetAppDataFolder()
        {
            // The path is cached after the first call, and both null and empty count as not yet
            // computed.
            if (appDataFoler != null && appDataFoler != string.Empty)
            {
                return appDataFoler;
            }

            // The path sits under the common application data folder and ends in a backslash, so
            // callers append a file name by plain concatenation.
            appDataFoler = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Evritra\\Vantage\\AddinData\\EvritraSystemUpdateAddin\\session\\");

            return appDataFoler;
        }

        /// <summary>
        /// Static initializers run in textual order, so this one runs after the temp path fields
        /// have already called GetAppDataFolder, and it resets the cache to empty. The next call
        /// recomputes the same path.
        /// </summary>
        private static string appDataFoler = string.Empty;

        /// <summary>
        /// Toggles the one-shot task through schtasks /change, without touching its XML or its
        /// conditions.
        /// </summary>
        public static void DisableRunOnceScheduler()
        {
            runSchtask("/change /disable /tn \"" + RUN_ONCE_SCHEDULER_PATH + "\"");
        }

        public static void EnableRunOnceScheduler()
        {
            runSchtask("/change /enable /tn \"" + RUN_ONCE_SCHEDULER_PATH + "\"");
        }

        /// <summary>
        /// Enable/Disable the TU Dynamic Update weekly task in TaskScheduler
        /// </summary>
        private static void EnableWeeklyScheduler(bool isEnabled = true)
        {
            // Status is set first, then conditions. UpdateScheduleTaskConditions loads the task
            // again, so it sees the new Enabled state when it registers its changes.
            UpdateScheduleTaskStatus(WEEKLYTASK_TASKFULLPATH, isEnabled);
            UpdateScheduleTaskConditions(WEEKLYTASK_TASKFULLPATH);
        }

        /// <summary>
        /// Same order for the defer task. Its name differs from the weekly one, so its random delay
        /// is never changed.
        /// </summary>
        private static void EnableDeferScheduler(bool isEnabled = true)
        {
            UpdateScheduleTaskStatus(DEFERTASK_TASKFULLPATH, isEnabled);
            UpdateScheduleTaskConditions(DEFERTASK_TASKFULLPATH);
        }
    }
    /// <summary>
    /// Works with the Task Scheduler COM classes directly rather than through TaskService.
    /// </summary>
    public class Tool_Schedule
    {
        public static TaskScheduler.IRegisteredTaskCollection GetAllTasks(string path)
        {
            TaskScheduler.IRegisteredTaskCollection tasks = null;
            // Any failure while connecting or opening the folder is swallowed, so callers get null
            // rather than an exception.
            try
            {
                TaskScheduler.TaskSchedulerClass tasksRclass = new TaskScheduler.TaskSchedulerClass();
                // Null arguments connect to the local machine as the current user.
                tasksRclass.Connect(null, null, null, null);
                TaskScheduler.ITaskFolder taskschedulerpath = tasksRclass.GetFolder(path);
                if (taskschedulerpath != null)
                {
                    // Only the tasks in that one folder are read, not those in its subfolders.
                    tasks = taskschedulerpath.GetTasks(1);
                }
            }
            catch
            { }
            return tasks;
        }

        public static bool IsExists(string taskName, string path)
        {
            bool bStatus = false;
            TaskScheduler.IRegisteredTaskCollection tasks = GetAllTasks(path);
            if (tasks == null)
                return false;
            // The COM collection is indexed from 1, so the loop runs from 1 through Count
            // inclusive. Names are compared case-sensitively, and the search stops at the first
            // match.
            for (int i = 1; i <= tasks.Count; i++)
            {
                if (tasks[i].Name.Equals(taskName))
                {
                    bStatus = true;
                    break;
                }
            }
            return bStatus;
        }
        
    }
}
