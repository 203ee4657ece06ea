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
    public class TaskDefinition : IDisposable
    {
        internal readonly XDocument _document;

        internal TaskDefinition(XDocument document)
        {
            _document = document;
            Settings = new TaskSettings(document);
            Triggers = new TriggerCollection(document);
            Actions = new ActionCollection(document);
            Principal = new TaskPrincipal(document);
            RegistrationInfo = new TaskRegistrationInfo(document);
        }

        public TaskSettings Settings { get; private set; }

        public TriggerCollection Triggers { get; private set; }

        public ActionCollection Actions { get; }

        public TaskPrincipal Principal { get; }

        public TaskRegistrationInfo RegistrationInfo { get; }

        /// <summary>The whole task XML; a set replaces the definition (its triggers, settings and actions).</summary>
        public string XmlText
        {
            get => _document.ToString();
            set
            {
                _document.Root.ReplaceWith(XDocument.Parse(value).Root);
                Settings = new TaskSettings(_document);
                Triggers = new TriggerCollection(_document);
            }
        }

        public void Dispose()
        {
        }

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
        private readonly XDocument _document;

        internal TriggerCollection(XDocument document)
        {
            _document = document;
            _triggers = (document.Root.Element(TaskStore.Ns + "Triggers")?.Elements() ?? Enumerable.Empty<XElement>())
                .Select(Trigger.From).ToList();
        }

        internal void Apply()
        {
            _triggers.ForEach(trigger => trigger.Apply());
        }

        /// <summary>Adds the trigger's XML under Task/Triggers.</summary>
        public Trigger Add(Trigger trigger)
        {
            var triggers = _document.Root.Element(TaskStore.Ns + "Triggers");
            if (triggers == null)
            {
                _document.Root.Add(triggers = new XElement(TaskStore.Ns + "Triggers"));
            }

            triggers.Add(trigger.Element);
            trigger.Element = triggers.Elements().Last();
            _triggers.Add(trigger);
            return trigger;
        }

        public IEnumerator<Trigger> GetEnumerator() => _triggers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Trigger : IDisposable
    {
        internal XElement Element;

        /// <summary>A new trigger's XML (a CalendarTrigger holding <paramref name="schedule"/>, or the named trigger).</summary>
        protected Trigger(string name = "CalendarTrigger", XElement schedule = null)
        {
            Element = new XElement(TaskStore.Ns + name, schedule);
        }

        internal static Trigger From(XElement element)
        {
            Trigger trigger;
            if (element.Name.LocalName == "TimeTrigger")
            {
                trigger = new TimeTrigger();
            }
            else if (element.Name.LocalName == "IdleTrigger")
            {
                trigger = new IdleTrigger();
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByDay") != null)
            {
                trigger = new DailyTrigger(1);
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByWeek") != null)
            {
                trigger = new WeeklyTrigger(0, 1);
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByMonth") != null)
            {
                trigger = new MonthlyTrigger(1);
            }
            else if (element.Element(TaskStore.Ns + "ScheduleByMonthDayOfWeek") != null)
            {
                trigger = new MonthlyDOWTrigger(0, 0, 0);
            }
            else
            {
                trigger = new OtherTrigger();
            }

            trigger.Element = element;
            return trigger;
        }

        public virtual TaskTriggerType TriggerType => TaskTriggerType.Custom;

        /// <summary>The first child of the trigger's XML, in local time as the task service writes it.</summary>
        public DateTime StartBoundary
        {
            get => DateTime.TryParse((string)Element.Element(TaskStore.Ns + "StartBoundary"), out var start) ? start : DateTime.MinValue;
            set
            {
                Element.Element(TaskStore.Ns + "StartBoundary")?.Remove();
                Element.AddFirst(new XElement(TaskStore.Ns + "StartBoundary", value.ToString("yyyy-MM-ddTHH:mm:ss")));
            }
        }

        /// <summary>The element at <paramref name="path"/> under the trigger (made when missing).</summary>
        internal XElement Child(params string[] path) => TaskStore.Child(Element, path);

        /// <summary>Writes <paramref name="flags"/> as the child elements of <paramref name="path"/>, as <see cref="Flags"/> reads them.</summary>
        internal void SetFlags<T>(T flags, params string[] path) where T : struct
        {
            var element = Child(path);
            element.RemoveNodes();
            var value = Convert.ToInt32(flags);
            var weeks = new[] { "1", "2", "3", "4", "Last" };
            for (var bit = 0; bit < 16; bit++)
            {
                if ((value & (1 << bit)) != 0 && Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), 1 << bit)))
                {
                    element.Add(typeof(T) == typeof(WhichWeek)
                        ? new XElement(TaskStore.Ns + "Week", weeks[bit])
                        : new XElement(TaskStore.Ns + Enum.GetName(typeof(T), 1 << bit)));
                }
            }
        }

        public void Dispose()
        {
        }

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
        protected DelayedTrigger(string name = "CalendarTrigger", XElement schedule = null) : base(name, schedule)
        {
        }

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
                    // Before the schedule, after the start (the task schema's order).
                    var delay = new XElement(TaskStore.Ns + "RandomDelay", XmlConvert.ToString(value));
                    var start = Element.Element(TaskStore.Ns + "StartBoundary");
                    if (start != null)
                    {
                        start.AddAfterSelf(delay);
                    }
                    else
                    {
                        Element.AddFirst(delay);
                    }
                }
            }
        }
    }

    public class TimeTrigger : DelayedTrigger
    {
        public TimeTrigger() : base("TimeTrigger")
        {
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.Time;
    }

    public class WeeklyTrigger : DelayedTrigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval)
        {
            WeeksInterval = weeksInterval;
            DaysOfWeek = daysOfWeek;
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.Weekly;

        public DaysOfTheWeek DaysOfWeek
        {
            get => Flags<DaysOfTheWeek>("ScheduleByWeek", "DaysOfWeek");
            set => SetFlags(value, "ScheduleByWeek", "DaysOfWeek");
        }

        public short WeeksInterval
        {
            get => short.TryParse(Child("ScheduleByWeek", "WeeksInterval").Value, out var weeks) ? weeks : (short)1;
            set => Child("ScheduleByWeek", "WeeksInterval").Value = value.ToString();
        }
    }

    public class MonthlyTrigger : DelayedTrigger
    {
        public MonthlyTrigger(int dayOfMonth)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = MonthsOfTheYear.AllMonths;
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.Monthly;

        public MonthsOfTheYear MonthsOfYear
        {
            get => Flags<MonthsOfTheYear>("ScheduleByMonth", "Months");
            set => SetFlags(value, "ScheduleByMonth", "Months");
        }

        /// <summary>The days, the last day (the Day "Last") read as -1; a set keeps the last day.</summary>
        public int[] DaysOfMonth
        {
            get => (Element.Element(TaskStore.Ns + "ScheduleByMonth")?.Element(TaskStore.Ns + "DaysOfMonth")?.Elements()
                ?? Enumerable.Empty<XElement>()).Select(day => day.Value == "Last" ? -1 : int.Parse(day.Value)).ToArray();
            set
            {
                var last = RunOnLastDayOfMonth;
                Child("ScheduleByMonth", "DaysOfMonth").ReplaceNodes(value.Select(day => new XElement(TaskStore.Ns + "Day", day)));
                RunOnLastDayOfMonth = last;
            }
        }

        public bool RunOnLastDayOfMonth
        {
            get => DaysOfMonth.Contains(-1);
            set
            {
                var days = Child("ScheduleByMonth", "DaysOfMonth");
                days.Elements().Where(day => day.Value == "Last").Remove();
                if (value)
                {
                    days.Add(new XElement(TaskStore.Ns + "Day", "Last"));
                }
            }
        }
    }

    public class MonthlyDOWTrigger : DelayedTrigger
    {
        public MonthlyDOWTrigger(DaysOfTheWeek daysOfWeek, MonthsOfTheYear monthsOfYear, WhichWeek weeksOfMonth)
        {
            WeeksOfMonth = weeksOfMonth;
            DaysOfWeek = daysOfWeek;
            MonthsOfYear = monthsOfYear;
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.MonthlyDOW;

        public MonthsOfTheYear MonthsOfYear
        {
            get => Flags<MonthsOfTheYear>("ScheduleByMonthDayOfWeek", "Months");
            set => SetFlags(value, "ScheduleByMonthDayOfWeek", "Months");
        }

        public DaysOfTheWeek DaysOfWeek
        {
            get => Flags<DaysOfTheWeek>("ScheduleByMonthDayOfWeek", "DaysOfWeek");
            set => SetFlags(value, "ScheduleByMonthDayOfWeek", "DaysOfWeek");
        }

        public WhichWeek WeeksOfMonth
        {
            get => Flags<WhichWeek>("ScheduleByMonthDayOfWeek", "Weeks");
            set => SetFlags(value, "ScheduleByMonthDayOfWeek", "Weeks");
        }
    }

    public enum TaskTriggerType
    {
        Time = 1,
        Daily = 2,
        Weekly = 3,
        Monthly = 4,
        MonthlyDOW = 5,
        Idle = 6,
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
