using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Evritra.VantageService.Utilities.LogUtil;

namespace VelleDex.Config
{
    /// <summary>
    /// Holds the scan and repair policies of the policy file (Config/MachineFixPolicy.xml beside the addin):
    /// &lt;ScanPolicy Name Enabled AutoStart ScanInterval&gt; with &lt;EventSource&gt;, &lt;DetectModule&gt; and an optional
    /// &lt;CancelRule MatchCondition CancelEventSource/&gt;; &lt;RepairPolicy Name&gt; with &lt;IssueId&gt;, &lt;FixModule&gt;, &lt;FixOption&gt;.
    /// </summary>
    public class PolicyManager
    {
        private static readonly Lazy<PolicyManager> Instance = new Lazy<PolicyManager>(() => new PolicyManager());

        private volatile List<ScanPolicy> _scanPolicies = new List<ScanPolicy>();

        private volatile List<RepairPolicy> _repairPolicies = new List<RepairPolicy>();

        public static PolicyManager GetInstance() => Instance.Value;

        public void LoadPolicies(string path)
        {
            var root = XDocument.Load(path).Root;
            _scanPolicies = root.Elements("ScanPolicy").Select(p => new ScanPolicy
            {
                PolicyName = (string)p.Attribute("Name"),
                IsEnabled = (bool?)p.Attribute("Enabled") ?? true,
                IsAutoStart = (bool?)p.Attribute("AutoStart") ?? false,
                ScanInterval = (int?)p.Attribute("ScanInterval") ?? 0,
                EventSources = Values(p, "EventSource"),
                DetectModules = Values(p, "DetectModule"),
                CancelRule = p.Element("CancelRule") is XElement rule
                    ? new CancelRule { MatchCondition = (string)rule.Attribute("MatchCondition"), CancelEventSource = (string)rule.Attribute("CancelEventSource") }
                    : null,
            }).ToList();
            _repairPolicies = root.Elements("RepairPolicy").Select(p => new RepairPolicy
            {
                PolicyName = (string)p.Attribute("Name"),
                IssueIds = Values(p, "IssueId"),
                FixModules = Values(p, "FixModule"),
                FixOptions = Values(p, "FixOption"),
            }).ToList();
            Logger.Info($"Loaded {_scanPolicies.Count} scan and {_repairPolicies.Count} repair policies from {path}");
        }

        public List<ScanPolicy> GetAllScanPolicies() => _scanPolicies;

        public List<ScanPolicy> GetAllAutostartPolicies() => _scanPolicies.Where(p => p.IsEnabled && p.IsAutoStart).ToList();

        /// <summary>
        /// The first repair policy that covers the issue, or null.
        /// </summary>
        public RepairPolicy GetRepairPolicy(string issueId) => _repairPolicies.FirstOrDefault(p => p.IssueIds.Contains(issueId));

        private static List<string> Values(XElement policy, string name) => policy.Elements(name).Select(e => e.Value.Trim()).ToList();
    }
}
