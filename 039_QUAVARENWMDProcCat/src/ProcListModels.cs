/*
 * Takes a snapshot of running processes for classification. GetProcessList keeps only processes
 * whose name is in the caller's list and not in a fixed exclusion set. For each one it reads the
 * executable path and the signer organization of that file, and it wraps the result in
 * ProcListItem objects that the recognizer passes to the classifiers.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace QUAVAREN.WMD.ProcCat
{
    public static class ProcessListHelper
    {
        private const string ExcludedProcessNames = "system idle process,System,Idle,svchost,smss,SecurityHealthService,sepWscSvc64,winlogon,lsass,vshost,LsaIso,services,csrss,wininit,SentinelAgent,SentinelHelperService,Registry,Secure System,Memory Compression,UserOOBEBroker,WidgetService,conhost,pds,WmiApSrv,SearchHost,ctfmon,dwm,unsecapp,Smartwireless,ChsIME,splwow64,SQLiteStudio,SecurityHealthSystray,wmiprvse,dashost,sihost,msdtc,ShellHost,spoolsv,AggregatorHost,TextInputHost,SearchIndexer";
        /// <summary>
        /// Names are compared without regard to case against Process.ProcessName, which has no .exe
        /// suffix.
        /// </summary>
        private static readonly HashSet<string> _excludedProcessNames = new HashSet<string>(ExcludedProcessNames.Split(','), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 获取进程列表
        /// </summary>
        /// <returns></returns>
        public static List<ProcListItem> GetProcessList(List<Models.ProcessModel> needCatgoryProcesses)
        {
            List<ProcListItem> processList = new List<ProcListItem>();
            Dictionary<string, Models.ProcessModel> needCategoryProcessesDict = new Dictionary<string, Models.ProcessModel>();
            if (needCatgoryProcesses != null)
            {
                // 预处理 FM 进程列表，创建字典以提高查找速度
                foreach (var fmProcess in needCatgoryProcesses)
                {
                    // Null or empty names are skipped, and the first model per name is kept. The
                    // keys are case-sensitive, so the lookup below needs the name exactly as
                    // Process.ProcessName reports it.
                    if (!string.IsNullOrEmpty(fmProcess.Name) && !needCategoryProcessesDict.ContainsKey(fmProcess.Name))
                    {
                        needCategoryProcessesDict[fmProcess.Name] = fmProcess;
                    }
                }
            }
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    string processName = process.ProcessName;
                    // Filtering on the requested names first means module and signature data are
                    // read only for those processes.
                    if (!needCategoryProcessesDict.ContainsKey(processName))
                        continue;
                    string windowTitle = process.MainWindowTitle;

                    string fullname = string.Empty;
                    // Description is never filled here, so every item carries an empty string.
                    string description = string.Empty;
                    string signaturecompany = string.Empty;

                    if (_excludedProcessNames.Contains(processName) || string.IsNullOrEmpty(processName))
                        continue;
                    try
                    {
                        if (process != null && !process.HasExited)
                        {
                            // MainModule can throw for processes that are protected, owned by
                            // others or already exited. The catch leaves fullname empty, so the
                            // item is still added, only without a signature.
                            ProcessModule processModule = process.MainModule;
                            if (processModule != null)
                            {
                                fullname = processModule.FileName;
                            }
                        }
                    }
                    catch
                    { 
                        fullname = "";

                    }

                    // The signature lookup runs only for a path that exists on disk.
                    if (!string.IsNullOrEmpty(fullname) && File.Exists(fullname))
                    {
                        try
                        {
                            signaturecompany = SignInfoHelper.GetProcessSignatureCompany(fullname);
                        }
                        catch
                        {
                            signaturecompany = "";
                        }
                    }
                    //产生合格的一项
                    processList.Add(new ProcListItem
                    {
                        ProcessName = processName,
                        MainWindowTitle = windowTitle,
                        Description = description,
                        SignatureCompany = signaturecompany,
                        Process = process
                    });
                }
                catch { /* 忽略访问错误 */ }
            }
            return processList;
        }
    }


    /// <summary>
    /// 进程列表项
    /// </summary>
    public class ProcListItem
    {
        //进程名称
        public string ProcessName { get; set; }
        //主窗体标题
        public string MainWindowTitle { get; set; }
        public string Description { get; set; }
        public string SignatureCompany { get; set; }
        /// <summary>
        /// This keeps the live Process object out of JSON output.
        /// </summary>
        [JsonIgnore]
        public Process Process { get; set; }
        /// <summary>
        /// GetProcessList does not set this, so it stays 0 for items built there.
        /// </summary>
        public int HitCount { get; set; }
    }

}
