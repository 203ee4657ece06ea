/*
 * Shared constants: environment variable names paired with relative manifest paths, executable and
 * folder names, registry uninstall locations, event and key names, a push interval, and two
 * computed paths for the setup file and install folder. The two path properties call
 * Environment.GetFolderPath on every read, so they reflect the current user and machine each time
 * they are used.
 */
using System;

namespace ValdeRel.Models.Consts
{
    public class OllamaConsts
    {
        /// <summary>
        /// 用户目录
        /// </summary>
        public const string _envPath_USERPROFILE = "USERPROFILE";
        /// <summary>
        /// Paired by name with _envPath_USERPROFILE; it begins with two extra folder levels that
        /// _envPath_OLLAMA_MODELS_Url omits, and both end at the same library folder.
        /// </summary>
        public const string _envPath_USERPROFILE_Url = @".ollama\models\manifests\registry.ollama.ai\library\deepseek-r1";
        /// <summary>
        /// 系统模型目录
        /// </summary>
        public const string _envPath_OLLAMA_MODELS = "OLLAMA_MODELS";
        public const string _envPath_OLLAMA_MODELS_Url = @"manifests\registry.ollama.ai\library\deepseek-r1";

        /// <summary>
        /// Ollama文件夹名称
        /// </summary>
        public const string _ollama = "ollama";
        /// <summary>
        /// OllaExe名称
        /// </summary>
        public const string _ollamaExe = "ollama.exe";
        /// <summary>
        /// DeepSeek安装成功以后Out环境通知
        /// </summary>
        public const string _deepseekInstallComplete = "deepseekInstallComplete";

        /// <summary>
        /// DeepSeek卸载程序对应文件夹名称
        /// </summary>
        public const string _ollamaRegistyDirectoryName = "{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";
        /// <summary>
        /// Ollama注册表路径
        /// </summary>
        public const string _ollamaRegistySubPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";
        /// <summary>
        /// Ollama注册表路径(带HKEY_CURRENT_USER\开头)
        /// </summary>
        public const string _ollamaRegistyUserSubPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";
        /// <summary>
        /// ToUpper is a method call, so this cannot be a const and is a static field instead; it is
        /// computed once when the class is first initialized.
        /// </summary>
        public static string _ollamaRegistyUserSubPathUpper = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1".ToUpper();


        /// <summary>
        /// OllamaStatus事件
        /// </summary>
        public const string _ollamaStatusEventName = "OllamaStatusChange";
        /// <summary>
        /// DeepseekStatus事件
        /// </summary>
        public const string _deepSeekStatusEventName = "DeepSeekStatusChange";
        /// <summary>
        /// 运行时修改
        /// </summary>
        public const string _deepSeekRuinngEventName = "DeepSeekRunningStatusChange";
        /// <summary>
        /// 设备信息Key
        /// </summary>
        public const string _ollamaModeDeviceInfoKey = "OllamaModeDeviceInfoKey";

        /// <summary>
        /// 模型状态Push部署间隔时间 30秒
        /// </summary>
        public const int _modelStatusPushInterval = 30000;
        /// <summary>
        /// Ollama Setup下载地址
        /// </summary>
        public static string OllamaSetupFilePath
        {
            get
            {
                // Example: with LocalApplicationData at C:\Users\a\AppData\Local this returns
                // C:\Users\a\AppData\Local\OllamaSetup.exe.
                return System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "OllamaSetup.exe");
            }
        }
        /// <summary>
        /// Ollama安装位置
        /// </summary>
        public static string OllamaInstallPath
        {
            get
            {
                // ProgramFilesX86 resolves to the 32-bit Program Files folder, so on 64-bit
                // Windows this is typically C:\Program Files (x86)\Ollama.
                return System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Ollama");
            }
        }
    }
}
