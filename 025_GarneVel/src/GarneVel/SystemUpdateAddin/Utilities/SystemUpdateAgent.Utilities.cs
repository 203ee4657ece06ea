using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// The addin's data folders: made when missing, writable by the system and administrators only (users
        /// read and run), so nobody else can swap a package the addin installs. Where the platform has no ACLs
        /// (Mono) the folders are made and the ACL step is logged and skipped.
        /// </summary>
        internal static class Utilities
        {
            private static readonly string AddinDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "AddinData", "EvritraSystemUpdateAddin");

            public static void SetDirectoryPermission()
            {
                Directory.CreateDirectory(Path.Combine(AddinDataFolder, "session"));
                Protect(AddinDataFolder);
            }

            /// <summary>Makes the folder if missing and takes write access from users where it was given.</summary>
            public static void CheckDirectoryPermission(string path)
            {
                Directory.CreateDirectory(path);
                try
                {
                    var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    var userWrites = Directory.GetAccessControl(path).GetAccessRules(true, true, typeof(SecurityIdentifier))
                        .Cast<FileSystemAccessRule>()
                        .Any(r => r.IdentityReference == users && r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & FileSystemRights.Write) != 0);
                    if (userWrites)
                    {
                        Logger.Warn($"{path} is writable by users; its permissions are set again");
                        Protect(path);
                    }
                }
                catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException || e is NotSupportedException)
                {
                    Logger.Info($"No ACL check of {path} on this platform: {e.Message}");
                }
            }

            private static void Protect(string path)
            {
                try
                {
                    var security = new DirectorySecurity();
                    security.SetAccessRuleProtection(true, false);
                    foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    {
                        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    }

                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(path, security);
                }
                catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException || e is NotSupportedException)
                {
                    Logger.Info($"No ACL set on {path} on this platform: {e.Message}");
                }
            }
        }
    }
}
