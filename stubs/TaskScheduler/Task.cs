// Stand-in for the TaskScheduler package's registered Task, over its XML in the task store.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class Task : IDisposable
    {
        private readonly string _path;
        private readonly XDocument _document;

        internal Task(string path, XDocument document)
        {
            _path = path;
            _document = document;
            Definition = new TaskDefinition(document);
        }

        public string Name => _path.Substring(_path.LastIndexOfAny(new[] { '\\', '/' }) + 1);

        public TaskDefinition Definition { get; }

        /// <summary>Set at once, as the task service does.</summary>
        public bool Enabled
        {
            get => (string)TaskStore.Setting(_document, "Enabled", false) != "false";
            set
            {
                TaskStore.Setting(_document, "Enabled", true).Value = value ? "true" : "false";
                TaskStore.Save(_path, _document);
            }
        }

        /// <summary>Nothing runs the tasks here: the task service's "never ran" time.</summary>
        public DateTime LastRunTime => new DateTime(1999, 11, 30);

        /// <summary>The next time the first trigger fires after now (the days and months it allows, at its start's time of
        /// day), or MinValue for a disabled task or one without a time.</summary>
        public DateTime NextRunTime
        {
            get
            {
                var trigger = Definition.Triggers.FirstOrDefault();
                if (!Enabled || trigger == null || trigger.StartBoundary == DateTime.MinValue)
                {
                    return DateTime.MinValue;
                }

                var start = trigger.StartBoundary;
                for (var day = DateTime.Now.Date; day < DateTime.Now.Date.AddDays(400); day = day.AddDays(1))
                {
                    var run = day + start.TimeOfDay;
                    var dayFlag = 1 << (int)day.DayOfWeek;
                    var monthFlag = 1 << (day.Month - 1);
                    var fires = trigger is WeeklyTrigger weekly ? ((int)weekly.DaysOfWeek & dayFlag) != 0
                        : trigger is MonthlyTrigger monthly ? ((int)monthly.MonthsOfYear & monthFlag) != 0 &&
                            (monthly.DaysOfMonth.Contains(day.Day) || monthly.DaysOfMonth.Contains(-1) && day.AddDays(1).Month != day.Month)
                        : trigger is MonthlyDOWTrigger dow ? ((int)dow.MonthsOfYear & monthFlag) != 0 && ((int)dow.DaysOfWeek & dayFlag) != 0
                        : day == start.Date || trigger is TimeTrigger == false;
                    if (run >= start && run > DateTime.Now && fires)
                    {
                        return run;
                    }
                }

                return DateTime.MinValue;
            }
        }

        public void RegisterChanges()
        {
            Definition.Apply();
            TaskStore.Save(_path, _document);
        }

        /// <summary>The store keeps no ACL (nothing reads one back): the task file has the store folder's rights.</summary>
        public void SetSecurityDescriptorSddlForm(string sddlForm, TaskSetSecurityOptions options)
        {
        }

        public void Dispose()
        {
        }
    }
}
