/*
 * Ends a process together with every descendant it started, as an extension method on Process.
 * KillTree asks GetChildPids for the whole tree. GetChildPids walks a Toolhelp process snapshot
 * for direct children, drops entries whose start time comes before the parent's, and recurses into
 * each child. Descendants are killed first, in the order collected, and then the root if it is
 * still running; each failure is logged at Info level and skipped.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace ValdeRel.FuncLogic
{
    /// <summary>
    /// 开启的进程一起结束
    /// </summary>
    public static class ProcessTool
    {
        // 定义函数参数常量
        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        // 定义PROCESSENTRY32结构体
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct PROCESSENTRY32
        {
            /// <summary>
            /// Must hold the struct size before Process32First is called, as the Toolhelp API
            /// requires.
            /// </summary>
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// 260 characters is MAX_PATH, the fixed buffer width of the native structure, read as
            /// ANSI text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        // 引入Windows API函数
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Because this is an iterator, none of it runs until the caller starts enumerating, and
        /// the snapshot, recursion and list are all complete before the first id is yielded.
        /// </summary>
        private static IEnumerable<int> GetChildPids(int parentPid)
        {
            List<int> ids = new List<int>();
            // 获取进程快照
            IntPtr hSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

            // A zero handle ends the sequence with no ids.
            if (hSnapshot == IntPtr.Zero)
            {
                yield break;
            }

            // 初始化进程信息结构体
            var pe32 = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
            DateTime? parentStart = GetStartTime(parentPid);

            if (Process32First(hSnapshot, ref pe32))
            {
                do
                {
                    // Windows reuses process IDs and parent IDs are not updated, so a process
                    // that started before the parent is skipped even if its stale parent ID matches.
                    if (pe32.th32ParentProcessID == parentPid)
                    {
                        DateTime? childStart = GetStartTime((int)pe32.th32ProcessID);
                        // If either start time cannot be read, e.g. the child has already exited
                        // or access is denied, the child is kept.
                        if (parentStart.HasValue && childStart.HasValue && childStart.Value < parentStart.Value)
                        {
                            // continue in a do-while still evaluates Process32Next, so skipping a
                            // child still moves to the next entry.
                            continue;
                        }
                        ids.Add((int)pe32.th32ProcessID);
                    }
                } while (Process32Next(hSnapshot, ref pe32));
            }

            // 关闭快照句柄
            CloseHandle(hSnapshot);

            // Iterates a copy because the recursive results are appended to ids, e.g. parent 100
            // with child 200 and grandchild 300 yields [200] from the snapshot, then [200, 300];
            // each level takes its own snapshot.
            foreach (int pid in ids.ToArray())
            {
                ids.AddRange(GetChildPids(pid));
            }
            foreach (int pid in ids)
            {
                yield return pid;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the process no longer exists or its start time
        /// cannot be read.
        /// </summary>
        private static DateTime? GetStartTime(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    return p.StartTime;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 结束进程
        /// </summary>
        /// <param name="process"></param>
        public static void KillTree(this System.Diagnostics.Process process)
        {
            if (process == null)
            {
                return;
            }
            // The id list is built lazily when the loop starts, before any process is killed.
            var processIds = GetChildPids(process.Id);
            foreach (var pid in processIds)
            {
                try
                {
                    using (var pro = Process.GetProcessById(pid))
                    {
                        // Direct children are killed before deeper descendants, following the
                        // order collected.
                        pro.Kill();
                    }
                }
                catch(Exception ex) 
                {
                    // pro may be closed 
                    LogUtil.Logger.Info("Kill process child failed,Maybe it have been closed, Ex:" + ex.Message);
                }
                
            }
            try
            {
                // The root is killed last, and HasExited avoids calling Kill on a process that is
                // already gone; a Process object that was never started throws here, and that
                // error is only logged.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("process maybe close, Ex:" + ex.Message);
            }
        }
    }
}
