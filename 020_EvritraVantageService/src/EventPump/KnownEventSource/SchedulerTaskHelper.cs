/*
 * Wraps Task Scheduler calls for tasks kept under one folder path. Every folder lookup, including
 * the one inside GetTask, reapplies the folder ACL to the folder and its parent. CreateTask and
 * UpdateActionForTask also reapply the task ACL after registering. Failures in creating, deleting
 * and comparing are logged and turned into return values, while GetNextRunTime throws for a
 * missing task.
 */
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class SchedulerTaskHelper : ISchedulerTaskHelper
    {
        private readonly string _path;

        public SchedulerTaskHelper(string path)
        {
            _path = path;
        }

        #region API

        /// <summary>
        /// The folder is created if absent. A null folder or a null registration result gives
        /// Error, and any exception is logged and also gives Error.
        /// </summary>
        public ResultCode CreateTask(string taskName, TaskDefinition td)
        {
            try
            {
                using (var taskFolder = GetOrCreateTaskFolder())
                using (var task = taskFolder?.RegisterTaskDefinition(taskName, td))
                {
                    SchedulerTaskSecurity.Apply(task);
                    return task == null ? ResultCode.Error : ResultCode.Succeed;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            return ResultCode.Error;
        }

        /// <summary>
        /// Replaces only the first action and keeps any others. It then saves the definition and
        /// sets the task ACL again; a missing task is ignored.
        /// </summary>
        public void UpdateActionForTask(string taskName, ExecAction execActon)
        {
            using (var task = GetTask(taskName))
            {
                if (task == null)
                {
                    return;
                }

                if (task.Definition.Actions.Count > 0)
                {
                    task.Definition.Actions.RemoveAt(0);
                }
                task.Definition.Actions.Add(execActon);
                task.RegisterChanges();
                SchedulerTaskSecurity.Apply(task);
            }
        }

        public bool Exists(string taskName)
        {
            using (var task = GetTask(taskName))
            {
                return task != null;
            }
        }

        /// <summary>
        /// Returns true also when the folder doesn't exist, since the delete is then skipped; it
        /// returns false only when the library throws.
        /// </summary>
        public bool DeleteTask(string taskName)
        {
            try
            {
                using (var taskFolder = GetTaskFolder())
                {
                    taskFolder?.DeleteTask(taskName);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            return false;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive against the stored description; a missing
        /// task gives false because Equals(null) is false.
        /// </summary>
        public bool IsDuplicate(string taskName, string content)
        {
            try
            {
                using (var task = GetTask(taskName))
                {
                    if (content.Equals(task?.Definition.RegistrationInfo.Description))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            return false;
        }

        public DateTime GetNextRunTime(string taskName)
        {
            using (var task = GetTask(taskName))
            {
                if (task == null)
                {
                    throw new Exception("Schedule Task Does not exist!!");
                }

                return task.NextRunTime;
            }
        }
        #endregion

        #region Internal API

        /// <summary>
        /// Looks up the configured folder and creates it with the folder ACL when the lookup
        /// returns null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private TaskFolder GetOrCreateTaskFolder()
        {
            var folder = TaskService.Instance.GetFolder(_path)
                ?? SchedulerTaskSecurity.CreateFolder(TaskService.Instance.RootFolder, _path);
            ApplyTaskFolderHierarchySecurity(folder);
            return folder;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private TaskFolder GetTaskFolder()
        {
            var folder = TaskService.Instance.GetFolder(_path);
            ApplyTaskFolderHierarchySecurity(folder);
            return folder;
        }

        /// <summary>
        /// The parent folder gets the same ACL as the schedule folder, e.g. "\\Evritra\\Vantage"
        /// for the default path.
        /// </summary>
        private void ApplyTaskFolderHierarchySecurity(TaskFolder taskFolder)
        {
            var parentPath = GetParentPath(_path);
            if (!string.IsNullOrWhiteSpace(parentPath))
            {
                using (var parentFolder = TaskService.Instance.GetFolder(parentPath))
                {
                    SchedulerTaskSecurity.Apply(parentFolder);
                }
            }

            SchedulerTaskSecurity.Apply(taskFolder);
        }

        /// <summary>
        /// Trims trailing backslashes and cuts at the last one. A path with only a leading
        /// backslash, such as "\\Schedule", gives null because the separator is at index 0.
        /// </summary>
        internal static string GetParentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var normalized = path.TrimEnd('\\');
            var separator = normalized.LastIndexOf('\\');
            return separator > 0 ? normalized.Substring(0, separator) : null;
        }

        /// <summary>
        /// The folder is opened only to reapply its ACLs and is disposed right away; the task is
        /// then fetched by its full path.
        /// </summary>
        private Task GetTask(string taskName)
        {
            using (GetTaskFolder())
            {
                return TaskService.Instance.GetTask(_path + "\\" + taskName);
            }
        }

        #endregion
    }
}
