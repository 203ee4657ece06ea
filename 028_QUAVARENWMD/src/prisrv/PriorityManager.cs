/*
 * Maps priority levels 0..3 to the numeric values and second parameters used in helper commands,
 * and exposes a singleton service that gates priority requests and forwards them to PriManager.
 * Start must be called before SetPriority or ClearPrioritys have any effect, and DoPolicy runs the
 * queued commands. PriorityManager keeps its own ProcessInfo cache by name, separate from
 * PriManager's cache of applied values, and ReflashProcessList prunes it against the current
 * process list.
 */
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.SRV.common;
using QUAVAREN.WMD.SRV.prisrv.Interfaces;
using QUAVAREN.WMD.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using QUAVAREN.WMD.SRV.prisrv;

namespace QUAVAREN.WMD.prisrv
{
    /// <summary>
    /// Holds a process name, a priority and an update flag, with no logic.
    /// </summary>
    public class ProPriority
    {
        public String ProcName
        {
            get;
            set;
        }
        public int Priority
        {
            get;
            set;
        }
        public bool IsNeedUpdate
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Level-to-value table. SetPolicy clamps to MaxLevel 3, so Level4 (56) is in the table but is
    /// never produced on that path.
    /// </summary>
    public class PriLevels
    {
        public const int MinLevel = 0;
        public const int MaxLevel = 3;
        public const int Level0 = 0;
        public const int Level1 = 30;
        public const int Level2 = 38;
        public const int Level3 = 46;
        public const int Level4 = 56;
        static int[] priVals = new int[] { Level0, Level1, Level2, Level3, Level4 };
        /// <summary>
        /// Returns the shared static array itself, so a caller that writes into it changes the
        /// mapping for every user.
        /// </summary>
        public static int[] GetPriLevels()
        {
            return priVals;
        }
        /// <summary>
        /// Indexes the table by level: 0, 1, 2 and 3 give 0, 30, 38 and 46, and 4 gives 56; a
        /// negative level gives -1.
        /// </summary>
        public static int ConvertLevelToPri(int level)
        {
            if (level > priVals.Length || level < 0)
            {
                return -1;
            }
            return priVals[level];
        }
        /// <summary>
        /// Looks up the exact value: 38 gives 2, while a value not in the table, such as 40, gives
        /// 0, the same as level 0.
        /// </summary>
        public static int ConvertPriToLevel(int priValue)
        {
            for (int i = 0; i < priVals.Length; i++)
            {
                if (priVals[i] == priValue)
                {
                    return i;
                }
            }
            return 0;
        }
        /// <summary>
        /// Converts the level to its value, then buckets the value in steps of 8 starting at 8,
        /// from 8..15 giving 1 up to 56..63 giving 7. So levels 1, 2, 3 and 4 give 3, 4, 5 and 7,
        /// and level 0 or a negative level gives 0.
        /// </summary>
        public static int PritoP2(int level)
        {
            int p2val = 0;
            int pri = ConvertLevelToPri(level);
            if (p2val == 0)
            {

                if (pri > 7 && pri < 16)
                {
                    p2val = 1;
                }
                else if (pri > 15 && pri < 24)
                {
                    p2val = 2;
                }
                else if (pri > 23 && pri < 32)
                {
                    p2val = 3;
                }
                else if (pri > 31 && pri < 40)
                {
                    p2val = 4;
                }
                else if (pri > 39 && pri < 48)
                {
                    p2val = 5;
                }
                else if (pri > 47 && pri < Level4)
                {
                    p2val = 6;
                }
                else if (pri > 55 && pri < 64)
                {
                    p2val = 7;
                }
            }
            return p2val;
        }
    }
    /// <summary>
    /// Service for feature 1 that forwards to one PriManager. It starts disabled: SetPriority and
    /// ClearPrioritys do nothing until Start sets the flag, and Stop clears it again.
    /// </summary>
    class PriorityManager : IService
    {
        PriManager m_NetQosManager;
        static PriorityManager _instance;
        bool m_IsPrioritySettingEnable;
        /// <summary>
        /// Maps a process name to the ProcessInfo object first stored for it; later updates rewrite
        /// that object's fields.
        /// </summary>
        ConcurrentDictionary<string, ProcessInfo> _PriorityDic = new ConcurrentDictionary<string, ProcessInfo>();

        private PriorityManager()
        {
            try
            {
                m_NetQosManager = new PriManager();
            }
            catch (Exception ex)
            {
                LogExcepion.Log(ex);
            }
        }
        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards.
        /// </summary>
        public static PriorityManager GetInstace()
        {
            if (_instance == null)
            {
                _instance = new PriorityManager();
            }
            return _instance;
        }
        public int FeatureId
        {
            get
            {
                return 1;
            }
        }

        public void Init()
        {

        }
        /// <summary>
        /// Runs the clear-all synchronously and regardless of Start and Stop, unlike
        /// ClearPrioritys.
        /// </summary>
        public void UnInit()
        {
            m_NetQosManager.ClearPolicy();
        }
        public List<ProcessInfo> GetProcessList()
        {
            return new List<ProcessInfo>(_PriorityDic.Values);
        }

        /// <summary>
        /// Compares the cache with the current list by name, where the first entry wins for
        /// duplicate names. Cached processes missing from the list are removed, and a
        /// PriorityCommand built from each with three zeros is appended. This happens only when
        /// commands is not null; with a null list the cache is left as it is.
        /// </summary>
        public void ReflashProcessList(List<PriorityCommand> commands, List<ProcessInfo> processinfos)
        {
            if (processinfos == null)
            {
                return;
            }
            Dictionary<string, ProcessInfo> sysProcesses = new Dictionary<string, ProcessInfo>();
            foreach (var pinfo in processinfos)
            {
                if (!sysProcesses.ContainsKey(pinfo.ProcessName))
                {
                    sysProcesses.Add(pinfo.ProcessName, pinfo);
                }
            }
            List<ProcessInfo> removedpinfos = new List<ProcessInfo>();
            foreach (var pinfo in _PriorityDic.Values)
            {
                if (!sysProcesses.ContainsKey(pinfo.ProcessName))
                {
                    removedpinfos.Add(pinfo);
                }
            }
            if (commands != null)
            {
                foreach (var pinfo in removedpinfos)
                {
                    ProcessInfo pro;
                    _PriorityDic.TryRemove(pinfo.ProcessName, out pro);
                    commands.Add(new PriorityCommand(pinfo, 0,0, 0));
                }
            }

        }
        /// <summary>
        /// A new name stores the passed object itself with the three values; a known name updates
        /// the cached object and ignores the passed one. scenepriority is stored as
        /// CategoryPriority.
        /// </summary>
        public void UpdatePriority(ProcessInfo pinfo, int priority, int temppriority, int scenepriority = 0)
        {
            if (pinfo == null)
            {
                return;
            }

            if (!_PriorityDic.ContainsKey(pinfo.ProcessName))
            {
                pinfo.Priority = priority;
                pinfo.TempPriority = temppriority;
                pinfo.CategoryPriority = scenepriority;
                _PriorityDic.TryAdd(pinfo.ProcessName, pinfo);
            }
            else
            {
                var cachedinfo = _PriorityDic[pinfo.ProcessName];
                cachedinfo.Priority = priority;
                cachedinfo.TempPriority = temppriority;
                cachedinfo.CategoryPriority = scenepriority;
            }
        }
        public ProcessInfo GetProcessInfo(string processname)
        {
            if (_PriorityDic.ContainsKey(processname))
            {
                return _PriorityDic[processname];
            }
            return null;
        }
        /// <summary>
        /// Checks the feature switch first and records error -9001 when it is off, then checks the
        /// Start/Stop flag. SetPolicy only queues. The local cache is updated here only when
        /// SetPolicy returns 1, meaning PriManager already holds that value; a queued change (0) or
        /// a null process (-1) leaves it untouched.
        /// </summary>
        public void SetPriority(ProcessInfo pinfo, int priority, int temppriority, int scenepriority = 0)
        {
            if (!CommonService.IsFeatureEnable(FeatureId))
            {
                CommonService.AddErrorMsg(-9001, "Priority Setting Function Is Disabled!");
                return;
            }
            if (!m_IsPrioritySettingEnable)
            {
                Log.LogDebug("PriorityManager", "Priority Setting is Disable:");
                return;
            }
            int ret = m_NetQosManager.SetPolicy(pinfo, priority, temppriority, scenepriority);
            if (ret == 1)
            {
                UpdatePriority(pinfo, priority, temppriority, scenepriority);
                return;
            }
        }
        public List<string> GetBoostApplist()
        {
            return m_NetQosManager.GetAllBoostAppsFromSystem();
        }
        /// <summary>
        /// Runs the queued commands; this is the step that applies changes requested through
        /// SetPriority.
        /// </summary>
        public List<CommandContextModel> DoPolicy()
        {
            return m_NetQosManager.DoPolicyCommand();
        }
        /// <summary>
        /// Returns a level 0..3 from PriManager's cache of applied values, or 0 when the process is
        /// unknown.
        /// </summary>
        public int GetPriority(string processname)
        {
            return m_NetQosManager.GetPolicy(processname);
        }
        public void ClearPrioritys()
        {
            if (!m_IsPrioritySettingEnable)
            {
                Log.LogDebug("PriorityManager", "Priority Setting is Disable:");
                return;
            }
            // The clear runs on a pool task; the caller neither waits for it nor sees its
            // exceptions.
            Task.Run(() => { m_NetQosManager.ClearPolicy(); });
        }

        public void Start()
        {
            m_IsPrioritySettingEnable = true;
        }
        public void Stop()
        {
            m_IsPrioritySettingEnable = false;
        }
    }
}
