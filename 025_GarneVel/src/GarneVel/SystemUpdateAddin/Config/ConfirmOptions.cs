using System;
using System.Collections.Generic;
using Tvsu.Beans;

namespace GarneVel.SystemUpdateAddin.Config
{
    /// <summary>How the user is asked before updates install: which buttons (defer, later), whether the dialog closes
    /// by itself, the restart-delayed offer, the updates it lists, the asking app, do-not-disturb, and the handler of a
    /// cancelled scheduled install.</summary>
    public class ConfirmOptions
    {
        public bool SupportDefer { get; set; }

        public bool SupportLater { get; set; }

        public bool AutoClose { get; set; }

        public bool ShowRebootDelayed { get; set; }

        public Dictionary<string, Update> AvailableUpdateList { get; set; }

        public string AppName { get; set; }

        public bool DetectDND { get; set; }

        public Action CancelScheduleUpdateHandler { get; set; }
    }
}
