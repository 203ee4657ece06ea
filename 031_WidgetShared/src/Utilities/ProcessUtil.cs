/*
 * Starts, finds, checks and stops processes for the widget host. Starting, killing and status
 * checks first require an existing executable that FileValidator reports as trusted. They then
 * match running processes by name, by the caller's session and by full main-module path.
 * LaunchWidget and RestartWidget build the host path and command line through PathUtil and then
 * call StartProcess. A separate helper uses WMI to list the WebView2 processes that use the
 * widget's user data folder.
 */
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities;
using Evritra.CertificateValidation;
using System.IO;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Addin;
using System.Management;

namespace WidgetShared.Utilities
{
    public class ProcessUtil
	{
        /// <summary>
        /// obtain widget webview2 processes
        /// </summary>
        /// <returns>Process list.</returns>
        public static List<Process> GetWidgetWebView2Processes()
        {
            List<Process> list = new List<Process>();
            try
            {
                // This is the folder under local app data that the widget's WebView2 instances use
                // as their user data directory. It is matched against each process's command line.
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Vantage\AddinData\AlraNix\EBWebView");

                // The WMI query over Win32_Process has no session filter, so it returns every
                // msedgewebview2.exe process the query can see.
                var s = new ManagementObjectSearcher("Select * From Win32_Process Where Caption=\"msedgewebview2.exe\"");

                foreach (var mgt in s.Get())
                {
                    try
                    {
                        var commandLine = mgt["CommandLine"]?.ToString();
                        // The match is a case-insensitive substring test on
                        // --user-data-dir="<folder>. A null or blank command line is skipped.
                        if (!string.IsNullOrWhiteSpace(commandLine) && commandLine.IndexOf("--user-data-dir=\"" + folderPath, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            // GetProcessById throws if the process has exited since the query. The
                            // inner catch logs it and moves to the next entry, so one failure does
                            // not empty the list.
                            list.Add(Process.GetProcessById(Convert.ToInt32(mgt["ProcessID"])));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Exception while GetWebView2ProcessesViaCmdLine. ErrMsg: " + ex.Message);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetVantageWebView2Processes. ErrMsg: " + ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Returns true only when all checks pass and Process.Start reports that a new process
        /// started. Any failed check or exception gives false.
        /// </summary>
        public static bool StartProcess(string strDirectoryPath, string strExePath, string strArg = "")
		{
			LogUtil.Logger.Info("[StartProcess] Start Process begin.");

			if (string.IsNullOrWhiteSpace(strDirectoryPath) || string.IsNullOrWhiteSpace(strExePath))
			{
				LogUtil.Logger.Error("[StartProcess] Start process param is error.");
				return false;
			}

			if (!Directory.Exists(strDirectoryPath))
			{
				LogUtil.Logger.Error("[StartProcess] Battery widgit addin host directory path ie not exists.");
				return false;
			}

			if (!File.Exists(strExePath))
			{
				LogUtil.Logger.Error("[StartProcess] Battery widgit addin host execute path ie not exists.");
				return false;
			}

			if (FileValidator.GetTrustStatus(strExePath) != TrustStatus.Trusted)
			{
				LogUtil.Logger.Error("[StartProcess] File Validator get file trust is error.");
				return false;
			}

			Process p = new Process();
			p.StartInfo.FileName = strExePath;
			p.StartInfo.WorkingDirectory = strDirectoryPath;
			// strArg is passed unchanged as one command-line string, and the empty default starts
			// the host with no arguments.
			p.StartInfo.Arguments = strArg;
			bool runflag = false;
			try
			{		
				runflag = p.Start();
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("[StartProcess] Start process exception occurs." + ex.Message);
			}

			return runflag;
		}

		/// <summary>
		/// Kills only processes that match the name, run in the caller's session, and whose main
		/// module path equals strExePath in an exact, case-sensitive comparison. If reading a
		/// process throws, the inner catch logs it and moves on to the next process.
		/// </summary>
		public static void KillProcessByName(string strProcessName, string strExePath)
		{
			LogUtil.Logger.Info("[KillProcessByName] Kill Process begin. process name: " + strProcessName);

			if (string.IsNullOrWhiteSpace(strProcessName) || string.IsNullOrWhiteSpace(strExePath))
			{
				LogUtil.Logger.Error("[KillProcessByName] Kill process param is error.]");
				return;
			}

			if (!File.Exists(strExePath))
			{
				LogUtil.Logger.Error("[KillProcessByName] Battery widget addin host execute path ie not exists.");
				return;
			}

			if (FileValidator.GetTrustStatus(strExePath) != TrustStatus.Trusted)
			{
				LogUtil.Logger.Error("[KillProcessByName] File Validator get file trust is error.");
				return;
			}

			try
			{
				Process curp = Process.GetCurrentProcess();
				Process[] extensionProcess = Process.GetProcessesByName(strProcessName);
				foreach (Process process in extensionProcess)
				{
					try
					{
						if (curp.SessionId == process.SessionId)
						{
							if ((strExePath == process.MainModule?.FileName) && !process.HasExited)
							{
								process.Kill();
							}
						}
					}
					catch(Exception ex)
                    {
						LogUtil.Logger.Error("[KillProcessByName] Kill one process exception occurs." + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("[KillProcessByName] Kill Processes exception occurs." + ex.Message);
			}
		}

		/// <summary>
		/// Returns -1 for bad input, a missing or untrusted executable, or a failure while listing
		/// processes. Returns 0 when a matching process is running in the same session, and 1 when
		/// none is found.
		/// </summary>
		public static int GetProcessStatusByName(string strProcessName, string strExePath)
		{
			LogUtil.Logger.Info("[GetProcessStatusByName] Get process status begin.");

			int retStatus = -1;

			if (string.IsNullOrWhiteSpace(strProcessName) || string.IsNullOrWhiteSpace(strExePath))
			{
				LogUtil.Logger.Error("[GetProcessStatusByName]Get process status param is error.]");
				return retStatus;
			}

			if (!File.Exists(strExePath))
			{
				LogUtil.Logger.Error("[GetProcessStatusByName] Battery widget addin host execute path ie not exists.");
				return retStatus;
			}

			if (FileValidator.GetTrustStatus(strExePath) != TrustStatus.Trusted)
			{
				LogUtil.Logger.Error("[GetProcessStatusByName] File Validator get file trust is error.");
				return retStatus;
			}

			try
			{
				// Set to 1 before the scan, so an empty process list reports "not running".
				retStatus = 1;
				Process curp = Process.GetCurrentProcess();
				Process[] extensionProcess = Process.GetProcessesByName(strProcessName);
				foreach (Process process in extensionProcess)
				{
					try
					{
						if (curp.SessionId == process.SessionId)
						{
							if ((strExePath == process.MainModule?.FileName) && !process.HasExited)
							{
								retStatus = 0;
								break;
							}
						}
					}
					catch(Exception ex)
                    {
						LogUtil.Logger.Error("Check one process exception occurs." + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("Check ProcessByName exception occurs." + ex.Message);
				retStatus = -1;
			}

			return retStatus;
		}

		/// <summary>
		/// Returns true whenever Process.Start does not throw. The Process it returns is not
		/// checked.
		/// </summary>
		public static bool StartProcessByProtocol(string strProtocol)
		{
			bool ret = false;
			LogUtil.Logger.Info("[StartProcessByProtocol] Start Process by protocol begin.");

			if (string.IsNullOrWhiteSpace(strProtocol))
			{
				return ret;
			}

			try
			{
				Process.Start(strProtocol);
				ret = true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("[StartProcessByProtocol] Start process exception occurs." + ex.Message);
			}

			return ret;
		}

		public static void LaunchWidget(string startReason, string logTitle = "")
        {
			string widgetHostDirPath = PathUtil.GetWidgetHostDir();
			string widgetHostExePath = PathUtil.GetWidgetHostExePath();

			LogUtil.Logger.Info($"{logTitle} begin to launch widget. path: " + widgetHostExePath);
            var currentEntry = AddinSetting.CurrentUser.Read(AddinConstant.WidgetCurrentEntry);
			// Example: startReason "R", no stored entry and IsAmo true give "R --entry
			// smbcontainerwidget  --AMO", with two spaces because the AMO flag carries its own
			// leading space. With IsAmo false the string ends in a space. Reading IsAmo here makes
			// an RPC call.
			string arg = $"{startReason} --entry {(String.IsNullOrEmpty(currentEntry) ? AddinConstant.DefaultEntry : currentEntry)} {(AmoAgent.GetInstance().IsAmo ? " --AMO" : string.Empty)}";
			if (!ProcessUtil.StartProcess(widgetHostDirPath, widgetHostExePath, arg))
			{
				LogUtil.Logger.Error($"{logTitle} Launch widget failed. path: " + widgetHostExePath);
			}
		}

		public static void RestartWidget(string startArg, string errorMessage)
        {
			string widgetAddinHostDirPath = PathUtil.GetWidgetHostDir();
			string widgetAddinHostExePath = PathUtil.GetWidgetHostExePath();

			LogUtil.Logger.Info("begin to restart widget. path: " + widgetAddinHostExePath + ", ErrorMessage: " + errorMessage);
			// --Restart is appended only once, so an argument string that already contains it
			// stays unchanged. A null startArg throws here.
			if (!startArg.Contains("--Restart"))
            {
				startArg += " --Restart";
            }
			
			if (!ProcessUtil.StartProcess(widgetAddinHostDirPath, widgetAddinHostExePath, startArg))
			{
				LogUtil.Logger.Error("Restart widget failed. path: " + widgetAddinHostExePath + ", ErrorMessage: " + errorMessage);
			}
		}
	}
}
