/*
 * Declares task-scheduler operations addressed by task name, with ResultCode giving the outcome of
 * CreateTask.
 */
using Microsoft.Win32.TaskScheduler;
using System;

namespace Evritra.VantageService.EventPump.KnownEventSource.Interfaces
{
    public interface ISchedulerTaskHelper
    {
        ResultCode CreateTask(string taskName, TaskDefinition td);

        void UpdateActionForTask(string taskName, ExecAction execActon);

        bool Exists(string taskName);

        bool DeleteTask(string taskName);

        bool IsDuplicate(string taskName, string content);

        DateTime GetNextRunTime(string taskName);
    }

    public enum ResultCode
    {
        Succeed,
        Existed,
        NotExisted,
        Error
    }
}
