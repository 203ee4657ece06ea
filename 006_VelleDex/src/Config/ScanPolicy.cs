using System;
using System.Collections.Generic;

namespace VelleDex.Config
{
    /// <summary>
    /// A scan policy of the policy file: the events that trigger it, the modules it runs, the least seconds between two
    /// of its scans (0: no limit), whether it runs when the addin starts, and the rule that cancels its scans.
    /// </summary>
    public class ScanPolicy
    {
        public string PolicyName { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsAutoStart { get; set; }

        public int ScanInterval { get; set; }

        public List<string> EventSources { get; set; } = new List<string>();

        public List<string> DetectModules { get; set; } = new List<string>();

        public CancelRule CancelRule { get; set; }

        public bool IsTriggeredBy(string eventSource)
        {
            return EventSources.Exists(s => string.Equals(s, eventSource, StringComparison.OrdinalIgnoreCase));
        }
    }
}
