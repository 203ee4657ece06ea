/*
 * Collects shortcut apps by walking the all-users and current-user Start menu folders for .lnk
 * files, reading each one's target, arguments and icon through a native parser. A display name
 * comes from the shortcut's localized resource string when the shell reports one, otherwise from
 * the file name. Resource modules opened for those strings are cached in a static dictionary
 * during a scan and released by CleanupModules when ScanAllShortcuts ends. Errors are appended to
 * the caller's log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace QUAVAREN.WMD.PriImpt
{
    public static class StartMenuScanner
    {
        /// <summary>
        /// Native parser that fills the struct in place through the ref parameter.
        /// </summary>
        [DllImport("quavaren.permon.dll", CharSet = CharSet.Unicode, EntryPoint = "ParseShortcutW"),
            System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern int ParseShortcutW(string lnkPath, ref ShortcutInfoP info);

        /// <summary>
        /// On success returns 0, puts the resource module path in pszResModule and the string id in
        /// pidsRes; the scan uses these only when the id is positive.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SHGetLocalizedName"),
            System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int SHGetLocalizedName(string pszPath, StringBuilder pszResModule, int cch, out int pidsRes);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadStringW"),
            System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int LoadStringW(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int cchBufferMax);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetModuleHandle"),
             System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibrary"),
             System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryExW"),
             System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
        /// <summary>
        /// Combined, these flags map a module only to read its resources, without running its code,
        /// which is all LoadStringW needs.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        private const uint LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020;
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FreeLibrary"),
             System.Runtime.InteropServices.DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// Case-insensitive cache keyed by expanded module path, so each module is looked up or
        /// loaded once per scan; IsNeedFree marks the ones this class loaded and must free.
        /// </summary>
        private static Dictionary<string, ModelHandle> m_ModelDic = new Dictionary<string, ModelHandle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The common folder is scanned first, so when both folders have a shortcut with the same
        /// display name, the common one is kept. Cleanup runs after both scans, freeing cached
        /// modules before returning.
        /// </summary>
        public static List<ShortcutInfo> ScanAllShortcuts(StringBuilder logstr)
        {
            var shortcuts = new List<ShortcutInfo>();
            var commonStartMenu = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs";
            logstr.AppendLine("Begin Scan common start Menu " + commonStartMenu);
            ScanDirectory(commonStartMenu, shortcuts, true, logstr);
            logstr.AppendLine("End Scan common start Menu " + commonStartMenu);
            var userStartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs");
            logstr.AppendLine("Begin Scan user start Menu " + userStartMenu);
            ScanDirectory(userStartMenu, shortcuts, false, logstr);
            logstr.AppendLine("End Scan user start Menu " + userStartMenu);

            CleanupModules();
            return shortcuts;
        }
        /// <summary>
        /// Frees only modules opened with LoadLibraryEx; modules found already loaded through
        /// GetModuleHandle stay loaded. Clearing the cache makes the next scan start fresh.
        /// </summary>
        public static void CleanupModules()
        {
            foreach (var pairs in m_ModelDic)
            {
                var model = pairs.Value;
                if (model.IsNeedFree)
                {
                    FreeLibrary(model.Handle);
                }
            }
            m_ModelDic.Clear();
        }
        /// <summary>
        /// A missing folder adds nothing. An enumeration error ends this folder's scan, while an
        /// error on one shortcut is logged and the loop moves on.
        /// </summary>
        private static void ScanDirectory(string path, List<ShortcutInfo> shortcuts, bool isCommon, StringBuilder logstr)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                // Created per folder, so the target-plus-arguments check only drops duplicates
                // inside one Start menu tree; across trees only the DisplayName check applies.
                var visitedFiles = new HashSet<string>();

                // 直接在该目录遍历所有 .lnk 文件（含子目录）
                foreach (var lnkFile in Directory.GetFiles(path, "*.lnk", SearchOption.AllDirectories))
                {
                    try
                    {
                        ShortcutInfoP info = ParseShortcut(lnkFile);
                        var shortcutInfo = new ShortcutInfo()
                        {
                        };
                        string name = null;
                        int i = 0;
                        // Capacity is passed as the buffer length so the shell call cannot write
                        // past it.
                        var outputResource = new StringBuilder(520);
                        int resourceId;
                        if (SHGetLocalizedName(lnkFile, outputResource, outputResource.Capacity, out resourceId) == 0 && resourceId > 0)
                        {
                            var buffer = new StringBuilder(512);
                            // The returned module path may contain environment variables, so it is
                            // expanded before the cache lookup and the load.
                            var elfDllPath = Environment.ExpandEnvironmentVariables(outputResource.ToString());
                            ModelHandle handle = null;
                            if (m_ModelDic.ContainsKey(elfDllPath))
                                handle = m_ModelDic[elfDllPath];
                            else
                            {
                                // A module the process already holds is used without taking a new
                                // reference, so it is marked not to be freed.
                                var lhModule = GetModuleHandle(elfDllPath);
                                if (lhModule != IntPtr.Zero)
                                    handle = new ModelHandle() { Handle = lhModule, IsNeedFree = false };
                                else
                                {
                                    lhModule = LoadLibraryEx(elfDllPath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE);
                                    handle = new ModelHandle() { Handle = lhModule, IsNeedFree = true };
                                }
                                if (handle != null)
                                {
                                    m_ModelDic.Add(elfDllPath, handle);
                                }
                            }
                            if (handle != null)
                                i = LoadStringW(handle.Handle, (uint)resourceId, buffer, buffer.Capacity);
                            if (i > 0)
                            {
                                name = buffer.ToString();
                            }
                        }
                        shortcutInfo.OrginName = Path.GetFileNameWithoutExtension(lnkFile);
                        // E.g. 'Tool.lnk' without a localized string gets DisplayName 'Tool'.
                        shortcutInfo.DisplayName = name ?? shortcutInfo.OrginName; // 最简单友名
                        logstr.AppendLine("Parsed shortcut: " + shortcutInfo.DisplayName + ", Target: " + info.targetPath + ", Icon: " + info.iconPath);
                        // Two links to the same executable with different arguments count as
                        // different. When target and arguments are both empty, no duplicate check
                        // is made.
                        var key = info.targetPath + info.arguments; // 目标+参数
                        if (!string.IsNullOrEmpty(key))
                        {
                            if (visitedFiles.Contains(key))
                            {
                                continue; // 已扫描，跳过
                            }
                            visitedFiles.Add(key);
                        }

                        shortcutInfo.TargetPath = info.targetPath;
                        shortcutInfo.IconPath = info.iconPath;
                        // A linear search over everything collected so far keeps the first
                        // shortcut seen per display name.
                        if (!shortcuts.Exists(s => s.DisplayName == shortcutInfo.DisplayName))
                        {
                            shortcuts.Add(shortcutInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        logstr.AppendLine(ex.Message);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                logstr.AppendLine(ex.Message);
            }
            catch (Exception ex)
            {
                logstr.AppendLine(ex.Message);
            }
        }


        /// <summary>
        /// The struct is passed by ref so the native side writes its fields; the native return code
        /// is discarded.
        /// </summary>
        public static ShortcutInfoP ParseShortcut(string lnkPath)
        {
            ShortcutInfoP info = new ShortcutInfoP();
            // 调用本地DLL的解析函数（DLL中导出的函数）
            ParseShortcutW(lnkPath, ref info);
            return info;
        }
        /// <summary>
        /// OrginName is the .lnk file name without extension; DisplayName is the localized name or
        /// that same file name.
        /// </summary>
        public class ShortcutInfo
        {
            public string DisplayName;
            public string OrginName;
            public string TargetPath;
            public string IconPath;
        }
        /// <summary>
        /// Handle is the module passed to LoadStringW; IsNeedFree is true only for modules this
        /// class loaded itself.
        /// </summary>
        private class ModelHandle
        {
            public IntPtr Handle;
            public bool IsNeedFree;
        }
        /// <summary>
        /// Field order and SizeConst lengths must match the native struct, because each string is
        /// stored inline as a fixed UTF-16 array; a wrong size shifts every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ShortcutInfoP
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string targetPath; // 完整路径

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string workingDir; // 工作目录

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string arguments; // 启动参数

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string iconPath; // 图标路径
            public int iconIndex;          // 图标索引
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string aumid;

            public int isUwp;
        }
    }
}
