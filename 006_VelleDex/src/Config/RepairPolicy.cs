using System.Collections.Generic;

namespace VelleDex.Config
{
    /// <summary>
    /// A repair policy of the policy file: the issues it covers, the modules that fix them in order ("CalmeZo": the
    /// user addin fixes it) and the fix options ("User-dependent" alone: the user must act).
    /// </summary>
    public class RepairPolicy
    {
        public string PolicyName { get; set; }

        public List<string> IssueIds { get; set; } = new List<string>();

        public List<string> FixModules { get; set; } = new List<string>();

        public List<string> FixOptions { get; set; } = new List<string>();
    }
}
