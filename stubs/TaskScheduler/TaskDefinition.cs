// Stand-in for the TaskScheduler package's TaskDefinition, TaskSettings and triggers, read from a task's XML; the
// changes are written back by Task.RegisterChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskDefinition
    {
        private readonly XDocument _document;

        internal TaskDefinition(XDocument document)
        {
            _document = document;
            Settings = new TaskSettings(document);
            Triggers = new TriggerCollection(document);
        }

        public TaskSettings Settings { get; }

        public TriggerCollection Triggers { get; }

        internal void Apply()
        {
            Settings.Apply();
            Triggers.Apply();
        }
    }

    public class TaskSettings
    {
        private readonly XDocument _document;

        internal TaskSettings(XDocument document)
        {
            _document = document;
            DisallowStartIfOnBatteries = Read("DisallowStartIfOnBatteries", true);
            StopIfGoingOnBatteries = Read("StopIfGoingOnBatteries", true);
            RunOnlyIfNetworkAvailable = Read("RunOnlyIfNetworkAvailable", false);
            StartWhenAvailable = Read("StartWhenAvailable", false);
        }

        public bool DisallowStartIfOnBatteries { get; set; }

        public bool StopIfGoingOnBatteries { get; set; }

        public bool RunOnlyIfNetworkAvailable { get; set; }

        public bool StartWhenAvailable { get; set; }

        private bool Read(string name, bool byDefault)
        {
            var element = TaskStore.Setting(_document, name, false);
            return element == null ? byDefault : element.Value == "true";
        }

        internal void Apply()
        {
            TaskStore.Setting(_document, "DisallowStartIfOnBatteries", true).Value = DisallowStartIfOnBatteries ? "true" : "false";
            TaskStore.Setting(_document, "StopIfGoingOnBatteries", true).Value = StopIfGoingOnBatteries ? "true" : "false";
            TaskStore.Setting(_document, "RunOnlyIfNetworkAvailable", true).Value = RunOnlyIfNetworkAvailable ? "true" : "false";
            TaskStore.Setting(_document, "StartWhenAvailable", true).Value = StartWhenAvailable ? "true" : "false";
        }
    }

    public class TriggerCollection : IEnumerable<Trigger>
    {
        private readonly List<Trigger> _triggers;

        internal TriggerCollection(XDocument document)
        {
            _triggers = (document.Root.Element(TaskStore.Ns + "Triggers")?.Elements() ?? Enumerable.Empty<XElement>())
                .Select(Trigger.From).ToList();
        }

        internal void Apply()
        {
            _triggers.ForEach(trigger => trigger.Apply());
        }

        public IEnumerator<Trigger> GetEnumerator() => _triggers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Trigger
    {
        internal XElement Element;

        internal static Trigger From(XElement element)
        {
            Trigger trigger;
            if (element.Name.LocalName == "TimeTrigger")
            {
                trigger = new TimeTrigger();
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByWeek") != null)
            {
                trigger = new WeeklyTrigger();
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByMonth") != null)
            {
                trigger = new MonthlyTrigger();
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByMonthDayOfWeek") != null)
            {
                trigger = new MonthlyDOWTrigger();
            }
            else
            {
                trigger = new OtherTrigger();
            }

            trigger.Element = element;
            return trigger;
        }

        public virtual TaskTriggerType TriggerType => TaskTriggerType.Custom;

        public DateTime StartBoundary => DateTime.TryParse((string)Element.Element(TaskStore.Ns + "StartBoundary"), out var start) ? start : DateTime.MinValue;

        /// <summary>The flags named by the child elements of <paramref name="path"/> (e.g. DaysOfWeek/Monday).</summary>
        internal T Flags<T>(params string[] path) where T : struct
        {
            var element = Element;
            foreach (var name in path)
            {
                element = element?.Element(TaskStore.Ns + name);
            }

            var flags = 0;
            foreach (var child in element?.Elements() ?? Enumerable.Empty<XElement>())
            {
                // Weeks hold <Week>1</Week> .. <Week>Last</Week>; days and months are named by their elements.
                var week = Array.IndexOf(new[] { "1", "2", "3", "4", "Last" }, child.Value.Trim());
                var name = child.Name.LocalName == "Week" && week >= 0 ? ((WhichWeek)(1 << week)).ToString() : child.Name.LocalName;
                if (Enum.TryParse(name, out T flag))
                {
                    flags |= Convert.ToInt32(flag);
                }
            }

            return (T)Enum.ToObject(typeof(T), flags);
        }

        /// <summary>Triggers with a random delay keep it in the task XML (an ISO 8601 duration).</summary>
        internal virtual void Apply()
        {
        }

        private class OtherTrigger : Trigger
        {
        }
    }

    public abstract class DelayedTrigger : Trigger
    {
        public TimeSpan RandomDelay
        {
            get
            {
                var delay = Element.Element(TaskStore.Ns + "RandomDelay");
                return delay == null ? TimeSpan.Zero : XmlConvert.ToTimeSpan(delay.Value);
            }
            set
            {
                Element.Element(TaskStore.Ns + "RandomDelay")?.Remove();
                if (value != TimeSpan.Zero)
                {
                    Element.Add(new XElement(TaskStore.Ns + "RandomDelay", XmlConvert.ToString(value)));
                }
            }
        }
    }

    public class TimeTrigger : DelayedTrigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Time;
    }

    public class WeeklyTrigger : DelayedTrigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Weekly;

        public DaysOfTheWeek DaysOfWeek => Flags<DaysOfTheWeek>("ScheduleByWeek", "DaysOfWeek");
    }

    public class MonthlyTrigger : DelayedTrigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Monthly;

        public MonthsOfTheYear MonthsOfYear => Flags<MonthsOfTheYear>("ScheduleByMonth", "Months");

        public int[] DaysOfMonth => (Element.Element(TaskStore.Ns + "ScheduleByMonth")?.Element(TaskStore.Ns + "DaysOfMonth")?.Elements()
            ?? Enumerable.Empty<XElement>()).Select(day => day.Value == "Last" ? -1 : int.Parse(day.Value)).ToArray();
    }

    public class MonthlyDOWTrigger : DelayedTrigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.MonthlyDOW;

        public MonthsOfTheYear MonthsOfYear => Flags<MonthsOfTheYear>("ScheduleByMonthDayOfWeek", "Months");

        public DaysOfTheWeek DaysOfWeek => Flags<DaysOfTheWeek>("ScheduleByMonthDayOfWeek", "DaysOfWeek");

        public WhichWeek WeeksOfMonth => Flags<WhichWeek>("ScheduleByMonthDayOfWeek", "Weeks");
    }

    public enum TaskTriggerType
    {
        Time = 1,
        Weekly = 3,
        Monthly = 4,
        MonthlyDOW = 5,
        Custom = 12
    }

    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127
    }

    [Flags]
    public enum MonthsOfTheYear : short
    {
        January = 1, February = 2, March = 4, April = 8, May = 16, June = 32, July = 64, August = 128, September = 256,
        October = 512, November = 1024, December = 2048, AllMonths = 4095
    }

    [Flags]
    public enum WhichWeek : short
    {
        FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16, AllWeeks = 31
    }
}
