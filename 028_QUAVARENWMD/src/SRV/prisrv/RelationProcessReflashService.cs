/*
 * Feature service with FeatureId 3. While started, it raises RefreshTriggered on a
 * System.Threading.Timer, right away and then every 20 seconds. Start and Stop create and dispose
 * that timer. Dispose stops the timer and marks the object disposed, so later ticks do nothing.
 */
using QUAVAREN.WMD.Logger;
using System;
using System.Runtime.InteropServices;

namespace QUAVAREN.WMD.SRV.prisrv
{
    public class ProcessEventArgs : EventArgs
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string CommandLine { get; set; }
    }
    public class RelationProcessReflashService : IDisposable,Interfaces.IService
    {

        private bool disposed = false;
        private const int RefreshIntervalSeconds = 20; // 每20秒刷新一次
        private System.Threading.Timer m_ReflashTimer;
        public event EventHandler<EventArgs> RefreshTriggered; // 刷新触发事件
        public int FeatureId => 3;
        public event EventHandler<ProcessEventArgs> ProcessStarted;
        public RelationProcessReflashService()
        {
        }


        public void StartMonitoring()
        {
            try
            {
                if (m_ReflashTimer == null)
                {
                    // Calling this while a timer already exists does nothing. The timer is created
                    // without a schedule; Change(0, 20000) fires the first tick at once, then one
                    // every 20000 ms.
                    m_ReflashTimer = new System.Threading.Timer(_ =>
                    {
                        try
                        {
                            if (!this.disposed)
                            {
                                this.RefreshProcesses();
                            }
                        }
                        catch
                        {
                            // 忽略本次刷新异常，避免中断定时器线程
                        }
                    });
                    m_ReflashTimer.Change(0, RefreshIntervalSeconds * 1000);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        // 刷新进程列表的方法
        private void RefreshProcesses()
        {
            // With no subscribers, or after disposal, nothing is logged or raised. Handlers run on
            // a thread-pool timer thread, and ticks can overlap if a handler runs longer than the
            // interval.
            if (RefreshTriggered != null && !disposed)
            {
                Log.LogInfo("PriorityManager", "Triggering process refresh...");
                RefreshTriggered(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Clearing the field lets a later StartMonitoring create a new timer. Exceptions raised
        /// while disposing the timer are swallowed.
        /// </summary>
        public void StopMonitoring()
        {
            try
            {
                if (m_ReflashTimer != null)
                {
                    m_ReflashTimer.Dispose();
                    m_ReflashTimer = null;
                }

            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// On the finalizer path (disposing false) only the flag is set, because the timer is a
        /// managed object that may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    //清理托管资源
                    StopMonitoring();
                }
                //清理非托管资源
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            StartMonitoring();
        }

        public void Stop()
        {
            StopMonitoring();
        }

        ~RelationProcessReflashService()
        {
            Dispose (false);
        }
    }
}
