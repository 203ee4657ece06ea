/*
 * Serializable holder for one list of process names, null until assigned.
 */
using System;
using System.Collections.Generic;

namespace QUAVAREN.WMD.Models
{
    [Serializable]
    public class AutoPriorityExceptionModel
    {
        public List<string> ExpProcessNames { get; set; }
    }
}
