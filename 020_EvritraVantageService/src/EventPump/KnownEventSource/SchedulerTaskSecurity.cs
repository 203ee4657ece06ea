/*
 * Defines the access rules set on the scheduler folders and tasks. LocalSystem and built-in
 * Administrators get full control and Network Service gets a read-and-execute mask, with
 * inheritance from parents blocked.
 */
using Microsoft.Win32.TaskScheduler;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal static class SchedulerTaskSecurity
    {
        /// <summary>
        /// The mask is inserted as hex into both SDDL strings, so changing these flags changes what
        /// Network Service may do with the tasks and folders.
        /// </summary>
        private const TaskRights ReadAndExecute = TaskRights.ReadData
                                                  | TaskRights.ReadExtendedAttributes
                                                  | TaskRights.ExecuteFile
                                                  | TaskRights.ReadAttributes
                                                  | TaskRights.ReadPermissions
                                                  | TaskRights.Synchronize;

        /// <summary>
        /// OICI makes the folder entries inherit to child objects and containers; the task string
        /// has no inheritance flags.
        /// </summary>
        internal static readonly string FolderSecurityDescriptor =
            $"D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x{(int)ReadAndExecute:x};;;NS)";

        internal static readonly string TaskSecurityDescriptor =
            $"D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x{(int)ReadAndExecute:x};;;NS)";

        /// <summary>
        /// Builds the same three grants as TaskSecurity rules, protected so that no parent rules
        /// are inherited.
        /// </summary>
        public static TaskSecurity Create()
        {
            var security = new TaskSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            AddAllow(security, WellKnownSidType.LocalSystemSid, TaskRights.FullControl);
            AddAllow(security, WellKnownSidType.BuiltinAdministratorsSid, TaskRights.FullControl);
            AddAllow(security, WellKnownSidType.NetworkServiceSid, ReadAndExecute);
            return security;
        }

        public static void Apply(TaskFolder taskFolder)
        {
            taskFolder?.SetSecurityDescriptorSddlForm(FolderSecurityDescriptor);
        }

        public static void Apply(Task task)
        {
            // DontAddPrincipalAce stops the scheduler from adding an entry for the task's run-as
            // account, so only the three entries in the descriptor apply.
            task?.SetSecurityDescriptorSddlForm(
                TaskSecurityDescriptor,
                TaskSetSecurityOptions.DontAddPrincipalAce);
        }

        public static TaskFolder CreateFolder(TaskFolder rootFolder, string path)
        {
            return rootFolder?.CreateFolder(path, FolderSecurityDescriptor, false);
        }

        private static void AddAllow(TaskSecurity security, WellKnownSidType sidType, TaskRights rights)
        {
            var rule = new TaskAccessRule(new SecurityIdentifier(sidType, null), rights, AccessControlType.Allow);
            security.AddAccessRule(rule);
        }
    }
}
