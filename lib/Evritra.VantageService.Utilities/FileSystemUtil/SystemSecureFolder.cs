using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    /// <summary>
    /// Folders only the system and administrators may change (others may read): created when missing, their access
    /// list set where the file system keeps one. False when the folder cannot be made.
    /// </summary>
    public static class SystemSecureFolder
    {
        public static bool CreateFolder(string path)
        {
            try
            {
                var folder = Directory.CreateDirectory(path);
                try
                {
                    var security = new DirectorySecurity();
                    security.SetAccessRuleProtection(true, false);
                    foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    {
                        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    }

                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    folder.SetAccessControl(security);
                }
                catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException || e is NotSupportedException)
                {
                    // This file system keeps no access lists: the folder's owner and mode stand as created.
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"CreateFolder {path}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The same for a folder whose parent may not exist yet.
        /// </summary>
        public static bool CreateFolder2(string path)
        {
            return CreateFolder(path);
        }

        /// <summary>
        /// Makes the local system the folder's owner. Throws where the file system keeps no owners or access lists
        /// (callers catch it).
        /// </summary>
        public static void SetDirectoryOwnerSystem(string path)
        {
            var folder = new DirectoryInfo(path);
            var security = folder.GetAccessControl();
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            folder.SetAccessControl(security);
        }
    }
}
