/*
 * Describes one per-process priority request, and numbers the command kinds 0 to 4. The
 * constructor copies the process name from the ProcessInfo when one is given; otherwise
 * ProcessName stays null. ScenePriority defaults to 0 when it is not passed. Priority,
 * TempPriority and Status are plain settable integers with no range checks here.
 */
using QUAVAREN.WMD.Models;
using System;

namespace QUAVAREN.WMD.SRV.prisrv
{
    public class PriorityCommand
    {
        public String ProcessName { get; set; }
        public ProcessInfo ProcessInfo { get; set; }
        public int Status { get; set; }
        public int Priority { get; set; }
        public int TempPriority { get; set; }
        public int ScenePriority { get; set; }

        public PriorityCommand(ProcessInfo pinfo, int priority, int temppriority,int scenePriority=0)
        {
            this.ProcessInfo = pinfo;
            if (pinfo != null)
            {
                this.ProcessName = pinfo.ProcessName;
            }
            this.Priority = priority;
            this.TempPriority = temppriority;
            this.ScenePriority= scenePriority;
        }

    }

    public static class Commands
    {
        public const int NewProcessPriority = 0;
        public const int SetProcessPriority = 1;
        public const int RemoveProcessPriority = 2;
        public const int ClearProcessPriority = 3;
        public const int GetProcessPriority = 4;
    }

}
