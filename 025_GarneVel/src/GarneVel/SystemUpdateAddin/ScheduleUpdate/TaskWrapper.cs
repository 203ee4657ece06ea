using System;
using Microsoft.Win32.TaskScheduler;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>A registered task as the schedule agents read it: its name, first trigger, next run and state.</summary>
    public class TaskWrapper
    {
        public string Name { get; set; }

        public Trigger Trigger { get; set; }

        public DateTime NextRunTime { get; set; }

        public bool Enabled { get; set; }
    }
}
