// Stand-in for the TaskScheduler package's TaskRights: the access rights of a task or folder (Windows file rights).
using System;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum TaskRights
    {
        ReadData = 0x1,
        ReadExtendedAttributes = 0x8,
        ExecuteFile = 0x20,
        ReadAttributes = 0x80,
        ReadPermissions = 0x20000,
        Synchronize = 0x100000,
        FullControl = 0x1F01FF
    }
}
