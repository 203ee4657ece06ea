/*
 * Copies the plugin's session data files into the add-in's session folder after giving that folder
 * SYSTEM as owner, full control for Administrators and read/execute for Everyone.
 * SetDirectoryPermission runs first: it sets the same ACL on the parent add-in data folder,
 * deletes a session folder not owned by SYSTEM and recreates it. MigratePluginFiles then copies
 * each of three named files only when the add-in lacks it and the plugin has it. Every step
 * catches its own exceptions, so one failure does not stop the later ones.
 */
using System;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

// Sonar Qube rule to ignore warning for making class static
// NOTE: This static class will still be implemented the same way it was before
#pragma warning disable S1118

namespace GarneVel.Installer.PluginMigration
{
    /// <summary>
    /// Migrate SU plugin files to SU addin
    /// 1. editable_update_history.db
    /// 2. IgnoredUpdates.xml
    /// </summary>
    internal static class SystemUpdatePluginMigration
    {
        /// <summary>
        /// The same file names are used in both session folders; only these three files are
        /// migrated.
        /// </summary>
        private const string _IgnoredUpdatesXmlFileName = "IgnoredUpdates.xml";
        private const string _EditableUpdateHistoryDbFileName = "editable_update_history.db";
        private const string _CheckUpdateFile = "checkUpdateFile.ser";

        /// <summary>
        /// The folder step must come first: it may delete and recreate the session folder, and the
        /// copies need that folder to exist.
        /// </summary>
        public static void MigrateData()
        {
            LogUtil.Logger.Info("EvritraSystemUpdateAddin - SystemUpdatePluginMigration - MigrateFiles");
            SetDirectoryPermission();
            MigratePluginFiles();
        }

        /// <summary>
        /// Each helper has its own try/catch, so a failed copy is logged there and the next file is
        /// still tried.
        /// </summary>
        private static void MigratePluginFiles()
        {
            try
            {
                MigrateEditableUpdateFile();
                MigrateIgnoreUpdateFile();
                MigrateCheckUpdateFile();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SUAddin - Exception while migrating plugin data. Message: " + ex.Message);
            }
        }

        private static void MigrateIgnoreUpdateFile()
        {
            try
            {
                string pluginFile = Path.Combine(Constants.PluginSessionDataFolder, _IgnoredUpdatesXmlFileName);
                string addinFile = Path.Combine(Constants.AddinSessionDataFolder, _IgnoredUpdatesXmlFileName);
                // File.Copy is called without overwrite, so if the add-in file appears after this
                // check the copy throws and the catch below logs it.
                if (!File.Exists(addinFile) && File.Exists(pluginFile))
                {
                    File.Copy(pluginFile, addinFile);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SUAddin - Exception while MigrateIgnoreUpdateFile. Message: " + ex.Message);
            }
        }
        private static void MigrateEditableUpdateFile()
        {
            try
            {
                string pluginFile = Path.Combine(Constants.PluginSessionDataFolder, _EditableUpdateHistoryDbFileName);
                string addinFile = Path.Combine(Constants.AddinSessionDataFolder, _EditableUpdateHistoryDbFileName);
                if (!File.Exists(addinFile) && File.Exists(pluginFile))
                {
                    File.Copy(pluginFile, addinFile);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SUAddin - Exception while MigrateEditableUpdateFile. Message: " + ex.Message);
            }
        }
        private static void MigrateCheckUpdateFile()
        {
            try
            {
                string pluginFile = Path.Combine(Constants.PluginSessionDataFolder, _CheckUpdateFile);
                string addinFile = Path.Combine(Constants.AddinSessionDataFolder, _CheckUpdateFile);
                if (!File.Exists(addinFile) && File.Exists(pluginFile))
                {
                    File.Copy(pluginFile, addinFile);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SUAddin - Exception while MigrateCheckUpdateFile. Message: " + ex.Message);
            }
        }

        private static void SetDirectoryPermission()
        {
            try
            {
                //Create the System AddinData session directory
                CreateSystemAddinDataFolder();
                // A session folder owned by anyone other than SYSTEM is deleted with all its
                // contents; because this runs before the copies, they then refill it from the
                // plugin's files where present.
                if (Directory.Exists(Constants.AddinSessionDataFolder) && !ValidateDirPermission(Constants.AddinSessionDataFolder))
                {
                    Directory.Delete(Constants.AddinSessionDataFolder, true);
                }
                // CreateDirectory returns the existing folder when it was kept, so the rules below
                // apply to a kept folder and a new one alike.
                var directoryInfo = Directory.CreateDirectory(Constants.AddinSessionDataFolder);
                SystemSecureFolder.SetDirectoryOwnerSystem(Constants.AddinSessionDataFolder);
                // Unlike CreateSystemAddinDataFolder, this starts from the folder's current ACL:
                // protection drops inherited rules but keeps explicit ones, and the two rules
                // below are added to them.
                var accessControl = directoryInfo.GetAccessControl();
                // Break the inheritance and remove all the inherited permissions.
                accessControl.SetAccessRuleProtection(true, false);

                //Add any other ACLs as needed to below array.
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


                // Any exception in this method is swallowed by the empty catch; MigratePluginFiles
                // still runs, and if the folder is missing its copies fail and are logged.
                directoryInfo.SetAccessControl(accessControl);
            }
            catch
            {
            }
        }

        /// <summary>
        /// No existence or owner check is made: CreateDirectory does nothing for an existing
        /// folder, and the owner and a fresh ACL holding only the two rules below are set on every
        /// run.
        /// </summary>
        private static void CreateSystemAddinDataFolder()
        {
            string folderAddin = Constants.AddinDataFolder;
            try
            {
                //Create the System Session directory
                var directoryInfo = Directory.CreateDirectory(folderAddin);
                SystemSecureFolder.SetDirectoryOwnerSystem(folderAddin);
                var accessControl = new DirectorySecurity();
                // Break the inheritance and remove all the inherited permissions.
                accessControl.SetAccessRuleProtection(true, false);
                //Add any other ACLs as needed to below array.
                accessControl.AddAccessRule(
                        new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                // Object and container inheritance pass both rules to files and subfolders created
                // under the folder later.
                accessControl.AddAccessRule(
                        new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                            FileSystemRights.ReadAndExecute,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));

                directoryInfo.SetAccessControl(accessControl);
            }
            catch
            {                
            }
        }
        
        /// <summary>
        /// Compares the folder's owner, read as a SID, with the LocalSystem SID and returns true
        /// only when they match; it throws if the folder is missing, so the caller checks existence
        /// first.
        /// </summary>
        private static bool ValidateDirPermission(String strDir)
        {
            IdentityReference ir = Directory.GetAccessControl(strDir).GetOwner(typeof(SecurityIdentifier));
            SecurityIdentifier systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (ir == systemSID)
                return true;
            else
                return false;
        }
    }
}
#pragma warning restore S1118
