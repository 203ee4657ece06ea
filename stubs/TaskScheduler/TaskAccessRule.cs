// Stand-in for the TaskScheduler package's TaskAccessRule: one allow or deny entry of TaskRights.
using System.Security.AccessControl;
using System.Security.Principal;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskAccessRule : AccessRule<TaskRights>
    {
        public TaskAccessRule(IdentityReference identity, TaskRights rights, AccessControlType type) : base(identity, rights, type)
        {
        }
    }
}
