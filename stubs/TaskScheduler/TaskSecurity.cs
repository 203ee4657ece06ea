// Stand-in for the TaskScheduler package's TaskSecurity: an access control list of TaskRights (the framework's
// ObjectSecurity does the work; the task store applies no ACL).
using System.Security.AccessControl;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskSecurity : ObjectSecurity<TaskRights>
    {
        public TaskSecurity() : base(false, ResourceType.Unknown)
        {
        }
    }
}
