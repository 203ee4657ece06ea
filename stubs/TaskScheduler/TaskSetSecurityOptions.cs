// Stand-in for the TaskScheduler package's TaskSetSecurityOptions (how a task's security descriptor is set).
using System;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum TaskSetSecurityOptions
    {
        DontAddPrincipalAce = 0x10
    }
}
