/*
 * Serializable pair of integer settings; no units or ranges are enforced here.
 */
using System;

namespace QUAVAREN.WMD.Models
{
    [Serializable]
    public class AutoPrioritySetting
    {
        public int IncreaseTempPriorityLevel { get; set; }
        public int WaitTime { get; set; }
    }
}
