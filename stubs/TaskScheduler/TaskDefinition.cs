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
            else
            {
                trigger = new OtherTrigger();
            }

            trigger.Element = element;
            return trigger;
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
    }

    public class WeeklyTrigger : DelayedTrigger
    {
    }

    public class MonthlyTrigger : DelayedTrigger
    {
    }
}
