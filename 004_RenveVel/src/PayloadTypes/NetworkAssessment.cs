using System;
using System.Collections.Generic;
using RenveVel.Model;

namespace RenveVel.PayloadTypes
{
    /// <summary>
    /// A network around, as the UI lists it: its level and the reasons for it (each with its text), and its quality score.
    /// </summary>
    public class NetworkAssessment
    {
        public NetworkAssessment()
        {
        }

        public NetworkAssessment(string wiFiName, bool isConnected, Tuple<AssessmentLevel, string> assessmentLevel,
            List<Tuple<Explanation, string>> assessmentReasons, string connectedTime)
        {
            WiFiName = wiFiName;
            IsConnected = isConnected;
            AssessmentLevel = assessmentLevel;
            AssessmentReasons = assessmentReasons;
            ConnectedTime = connectedTime;
        }

        public string WiFiName { get; set; }

        public bool IsConnected { get; set; }

        public string ConnectedTime { get; set; }

        public Tuple<AssessmentLevel, string> AssessmentLevel { get; set; }

        public List<Tuple<Explanation, string>> AssessmentReasons { get; set; } = new List<Tuple<Explanation, string>>();

        public int Score { get; set; }
    }

    /// <summary>
    /// A network connected to before, as the UI lists it.
    /// </summary>
    public class NetworkHistory
    {
        public string WiFiName { get; set; }

        public DateTime ConnectedTime { get; set; }

        public Tuple<AssessmentLevel, string> AssessmentLevel { get; set; }

        public List<Tuple<Explanation, string>> AssessmentReasons { get; set; } = new List<Tuple<Explanation, string>>();
    }

    /// <summary>
    /// Which history to list: the last PeriodNumber days, weeks or months (PeriodType "Day", "Week", "Month"; all when
    /// empty), and whether each network appears once (its latest connection).
    /// </summary>
    public class NetworkHistoryFilter
    {
        public string PeriodType { get; set; }

        public int PeriodNumber { get; set; }

        public bool RemoveDuplicate { get; set; }
    }
}
