using Microsoft.Win32;
using System;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// The user-defined keys' launch applications, kept per user under
    /// HKCU\SOFTWARE\Evritra\Evritra Settings KBDMgr\UserDefinedKey\&lt;type&gt;\LaunchAppFile\{id} (as the
    /// IdeaKBDManagerAddin keeps them), and the end of a special-key helper process.
    /// </summary>
    class UserDefinedKeyAgent
    {
        private const string NodeUserDefinedKey = @"SOFTWARE\Evritra\Evritra Settings KBDMgr\UserDefinedKey";
        private const string KeyLaunchAppFile = "LaunchAppFile";

        public static UserDefinedKeyAgent Instance { get; } = new UserDefinedKeyAgent();

        public bool EndSpecialKeyMonitor(int processId)
        {
            try
            {
                System.Diagnostics.Process.GetProcessById(processId).Kill();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool DeleteLaunchAppFile(string type, string fileId)
        {
            try
            {
                using (var node = Registry.CurrentUser.OpenSubKey(NodeUserDefinedKey + @"\" + type + @"\" + KeyLaunchAppFile, true))
                {
                    node?.DeleteSubKey(fileId, false);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The launch files of one key: id, and display name or path.
        /// </summary>
        public bool GetLaunchAppFileSettings(string type, out FileList files, bool displayName)
        {
            files = new FileList();
            try
            {
                using (var node = Registry.CurrentUser.OpenSubKey(NodeUserDefinedKey + @"\" + type + @"\" + KeyLaunchAppFile))
                {
                    if (node == null)
                        return false;

                    foreach (string id in node.GetSubKeyNames())
                    {
                        using (var file = node.OpenSubKey(id))
                        {
                            files.Items.Add(new FileSetting
                            {
                                key = id,
                                value = Convert.ToString(file.GetValue(displayName ? "DisplayName" : "FilePath")),
                                type = Convert.ToString(file.GetValue("ValidationType")),
                            });
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each user-defined key (a subkey named by its type) with its action (the Action value, NONE when unset) and
        /// its launch files.
        /// </summary>
        public UDKTypeList GetUDKTypeList()
        {
            var list = new UDKTypeList();
            try
            {
                using (var node = Registry.CurrentUser.OpenSubKey(NodeUserDefinedKey))
                {
                    foreach (string type in node?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var key = node.OpenSubKey(type))
                        {
                            var settings = new SettingList();
                            settings.Items.Add(new Setting { key = KBDManagerContractConstants.Get.UserDefinedKeyType, value = type });
                            settings.Items.Add(new Setting { key = KBDManagerContractConstants.Get.UserDefinedKeyActionType, value = Convert.ToString(key?.GetValue("Action") ?? (int)UserDefinedKeyOptionEnum.NONE) });
                            var udk = new UDKType();
                            udk.UDKSettingsList.Add(settings);
                            if (GetLaunchAppFileSettings(type, out FileList files, true))
                                udk.UDKFileList.Add(files);
                            list.Items.Add(udk);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return list;
        }

        public void DeletUserDefinedKey(string type)
        {
            try
            {
                using (var node = Registry.CurrentUser.OpenSubKey(NodeUserDefinedKey, true))
                {
                    node?.DeleteSubKeyTree(type, false);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
