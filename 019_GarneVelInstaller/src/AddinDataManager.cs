using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace GarneVel.Installer
{
    /// <summary>
    /// Creates the add-in data folders for the system-update add-in and gives each folder owner
    /// SYSTEM, full control for Administrators and read/execute for Everyone.
    /// </summary>
    internal class AddinDataManager
    {
        /// <summary>
        /// Returns the add-in session folder path, or null if creating or securing it threw.
        /// Callers must handle null.
        /// </summary>
        public static string GetAddinSessionDataFolder()
        {
            var addinSessionDataFolder = Constants.AddinSessionDataFolder;

            // The parent folder is created first, so the session folder can be created under an
            // already secured parent.
            try
            {
                // Create SU Addin data folder
                CreateSystemAddinDataFolder();
                // Create SU Addin session data folder
                if (!Directory.Exists(addinSessionDataFolder))
                {
                    LogUtil.Logger.Info($"Create SU addin session folder: {addinSessionDataFolder}");
                    // Permissions are set below whether or not the folder is created here, so an
                    // existing folder gets the same owner and ACL.
                    Directory.CreateDirectory(addinSessionDataFolder);
                }
                SetSystemPermissionForDirectory(addinSessionDataFolder);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception when getting addin data folder: {ex.Message}");
                addinSessionDataFolder = null;
            }
            return addinSessionDataFolder;
        }

        /// <summary>
        /// Does nothing for a null or empty path. Any exception from changing owner or ACL goes
        /// back to the caller.
        /// </summary>
        private static void SetSystemPermissionForDirectory(string directory)
        {
            if (!string.IsNullOrEmpty(directory))
            {
                SystemSecureFolder.SetDirectoryOwnerSystem(directory);
                var directoryInfo = new DirectoryInfo(directory);
                var accessControl = new DirectorySecurity();
                // Turns off inheritance and drops inherited rules, so only the two rules below
                // apply.
                accessControl.SetAccessRuleProtection(true, false);
                accessControl.AddAccessRule(
                    new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                accessControl.AddAccessRule(
                    new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                // Nothing changes on disk until this call. The rules added above only edit the
                // in-memory descriptor.
                directoryInfo.SetAccessControl(accessControl);
            }
        }
        /// <summary>
        /// Exceptions are logged and swallowed, so the caller goes on to create the session folder
        /// even if this step failed.
        /// </summary>
        private static void CreateSystemAddinDataFolder()
        {
            try
            {
                string folderAddin = Constants.AddinDataFolder;
                // Create SU Addin data folder
                if (!Directory.Exists(folderAddin))
                {
                    LogUtil.Logger.Info($"Create AddinData folder: {folderAddin}");
                    Directory.CreateDirectory(folderAddin);
                }
                SetSystemPermissionForDirectory(folderAddin);
            }
            catch (Exception ex)
            {                
                LogUtil.Logger.Error($"Exception when creating AddinData folder: {ex.Message}");
            }
        }
    }
    /// <summary>
    /// Paths shared by the add-in and the plugin migration code. The getters rebuild each path
    /// under CommonApplicationData on every access.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// SU Plugin session relative path, will be used both in addin and plugin
        /// </summary>
        public const string PluginSessionRelativePath = @"Evritra\ImController\SystemPluginData\EvritraSystemUpdatePlugin\session\";
        /// <summary>
        /// SU addin data relative folder. Will be attached after 'C:\ProgramData'. Will be used only in Addin
        /// </summary>
        public const string AddinRelativeDataFolder = @"Evritra\Vantage\AddinData\EvritraSystemUpdateAddin";
        /// <summary>
        /// Registry key to save if it is migrated from plugin
        /// </summary>
        public const string PluginMigrationRegistryPath = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\PluginMigration";

        /// <summary>
        /// SU Plugin session data folder, will be used in Addin only
        /// </summary>
        public static string PluginSessionDataFolder => Path.Combine(
           Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
           PluginSessionRelativePath);

        /// <summary>
        /// SU addin data folder, will be used only in addin.
        /// </summary>
        public static string AddinDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AddinRelativeDataFolder);

        /// <summary>
        /// SU session sub-folder under the folder AddinData.
        /// </summary>
        public static string AddinSessionDataFolder => Path.Combine(
            AddinDataFolder,
            "session");
    }
}
