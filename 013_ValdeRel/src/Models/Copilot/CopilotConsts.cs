/*
 * Holds names, registry locations and folder paths for the Copilot installer, plus helpers that
 * read its uninstall entry under HKEY_CURRENT_USER. GetInstalledVersion and GetInstalledPath each
 * open that entry read-only, read one value, close the key and return null when the key or the
 * value is absent. GetUninstallKey hands an open key to its caller, which then owns it and must
 * close it, as GetInstalledPath does.
 */
using System;
using System.IO;
using static System.Environment;
namespace ValdeRel.Models.Copilot
{
    internal class CopilotConsts
    {
        /// <summary>
        /// Copilot名称
        /// </summary>
        public const string CopilotName = "EvritraCopilot";
        /// <summary>
        /// Copilot插件名称
        /// </summary>
        public const string CopilotPluginFullName = "ElbeVoOfficePlugin";

        public const string CopilotStatusChangedEventName = "CopilotStatusChanged";

        public const string CopilotEntrance = "serviceListenerHandle";



        /// <summary>
        /// Copilot Setup下载地址
        /// </summary>
        public static string CopilotSetupFilePath
        {
            get
            {
                // Evaluated on every read; e.g. C:\Users\a\AppData\Local joined with the fixed
                // executable name.
                return Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "BaiyingOfficeAI.exe");
            }
        }


        /// <summary>
        /// Copilot 安装文件夹名称
        /// </summary>
        public const string CopilotInstallFolderName = "BaiyingOfficeAi";
        /// <summary>
        /// Copilot安装位置
        /// </summary>
        public static string CopilotInstallPath { get { return _copilotInstallPath; } }

        /// <summary>
        /// Computed once at type initialization, unlike the setup path, by joining ProgramFilesX86
        /// with two fixed folder names; it can use CopilotInstallFolderName here because that is a
        /// const.
        /// </summary>
        private static readonly string _copilotInstallPath = Path.Combine(GetFolderPath(SpecialFolder.ProgramFilesX86), "Evritra", CopilotInstallFolderName);
        /// <summary>
        /// Copilot插件名称
        /// </summary>
        public const string CopilotWordPluginName = "BaiyingAiWordPlugin";
        /// <summary>
        /// Copilot插件名称
        /// </summary>
        public const string CopilotExcelPluginName = "BaiyingAiExcelPlugin";
        /// <summary>
        /// 安装成功以后Out环境通知
        /// </summary>
        public const string CopilotInstallComplete = "CopilotInstallComplete";

        /// <summary>
        /// Copilot卸载程序注册表文件夹名称
        /// </summary>
        public const string CopilotRegistyDirectoryName = "C1A62019-E721-4C98-BE2E-E961C6E942FC";
        /// <summary>
        /// Copilot注册表Key名称
        /// </summary>
        public const string CopilotRegistyUninstallKey = "{C1A62019-E721-4C98-BE2E-E961C6E942FC}_is1";
        /// <summary>
        /// Copilot注册表路径
        /// </summary>
        public const string CopilotRegistySubPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C1A62019-E721-4C98-BE2E-E961C6E942FC}_is1";
        /// <summary>
        /// Copilot注册表路径(带HKEY_CURRENT_USER\开头)
        /// </summary>
        public const string CopilotRegistyUserSubPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\{C1A62019-E721-4C98-BE2E-E961C6E942FC}_is1";
        /// <summary>
        /// Instance field rather than static, so reading it needs a CopilotConsts object; ToUpper
        /// runs again at each construction.
        /// </summary>
        public readonly string CopilotRegistyUserSubPathUpper = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\{C1A62019-E721-4C98-BE2E-E961C6E942FC}_is1".ToUpper();

        /// <summary>
        /// Standard value name in a Windows uninstall entry that holds the displayed version.
        /// </summary>
        private const string RegVersionKey = "DisplayVersion";

        public static string GetInstalledVersion()
        {
            string result = null;
            // OpenSubKey without a writable flag opens read-only and returns null when the subkey
            // does not exist.
            var uninstallKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CopilotRegistySubPath);
            if (uninstallKey != null)
            {
                var keyValue = uninstallKey.GetValue(RegVersionKey);
                if (keyValue != null)
                {
                    // GetValue returns object, so ToString turns whatever was stored into text.
                    result = keyValue.ToString();
                }
                uninstallKey.Close();
                uninstallKey.Dispose();
            }
            return result;
        }
        /// <summary>
        /// 读取Copilot注册表
        /// </summary>
        /// <returns>The uninstall key.</returns>
        public static Microsoft.Win32.RegistryKey GetUninstallKey()
        {
            // Passing false requests read-only access; returns null when the entry is missing.
            return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CopilotConsts.CopilotRegistySubPath, false);
        }
        /// <summary>
        /// 获取Copilot安装路径
        /// </summary>
        /// <returns>The installed path.</returns>
        public static string GetInstalledPath()
        {
            string result = null;
            var uninstallKey = CopilotConsts.GetUninstallKey();
            if (uninstallKey != null)
            {
                // InstallLocation is the uninstall-entry value holding the install folder; when it
                // is missing, result stays null.
                var keyValue = uninstallKey.GetValue("InstallLocation");
                if (keyValue != null)
                {
                    result = keyValue.ToString();
                }
                uninstallKey.Close();
                uninstallKey.Dispose();
            }
            return result;
        }
    }
}
