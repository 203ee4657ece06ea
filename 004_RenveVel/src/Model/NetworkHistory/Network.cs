using System;
using System.Collections.Generic;
using System.Linq;

namespace RenveVel.Model.NetworkHistory
{
    /// <summary>
    /// One connection to a network (or one network seen in a scan): when it began, its assessment and the reasons.
    /// </summary>
    public class Network
    {
        public string Ssid { get; set; }

        public Assessment? Assessment { get; set; }

        public List<Explanation> Explanations { get; set; } = new List<Explanation>();

        public string InterfaceGuid { get; set; }

        public DateTime StartTime { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Network other && other.Ssid == Ssid && other.Assessment == Assessment
                && other.InterfaceGuid == InterfaceGuid && other.Explanations.SequenceEqual(Explanations);
        }

        public override int GetHashCode()
        {
            return (Ssid ?? string.Empty).GetHashCode();
        }
    }
}
