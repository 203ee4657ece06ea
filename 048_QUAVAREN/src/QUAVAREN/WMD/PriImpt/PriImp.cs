/*
 * Collects a list of installed applications from two sources: Start-menu shortcuts returned by
 * StartMenuScanner, and the items of a shell folder opened through Shell32 COM. The shortcut path
 * keeps only `.exe` targets that do not match IgnoreIconPath, expands environment variables and
 * picks an icon path. The shell path treats items without a link target as packaged apps. For
 * those it finds the package root in the registry by family name, then reads AppxManifest.xml for
 * a logo file and executable names. Both collectors append progress and errors to the caller's
 * StringBuilder rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Xml.Linq;
using System.IO;
using Shell32;
using System.Runtime.InteropServices;
using System.Management;
using System.Collections;

namespace QUAVAREN.WMD.PriImpt
{
    /// <summary>
    /// Result of reading one package manifest. ProcessName can hold several executable names joined
    /// by '|', and LogoPath stays null when no logo file was found on disk.
    /// </summary>
    public class AppxManifestInfo
    {
        public string ProcessName { get; set; }
        public string LogoPath { get; set; }
    }

    /// <summary>
    /// One entry in the collected list. OrginName holds the shortcut's origin name when built from
    /// a shortcut, but the resolved path when built from the shell folder. IsUWP is set only by
    /// GetInstalledApps.
    /// </summary>
    public class InstalledProgram
    {
        public string DisplayName { get; set; }
        public string OrginName { get; set; }
        public string ProcessName { get; set; }
        public string InstallLocation { get; set; }
        public string IconPath { get; set; }
        public bool IsUWP { get; set; }
    }
    public class InstalledApp
    {
        public string icon { get; set; }
        public string name { get; set; }
        public int boost { get; set; }
    }

    public class InstalledProgramsService
    {
        private static List<string> IgnoreIconPath = new List<string>() {"C:\\PROGRA~1\\DIFX", "vcredist", "VC_redist", "AspNetCoreSharedFrameworkBundle", "dotnet-runtime",

                                                                        "winsdksetup", "windowsdesktop-runtime", "aspnetcore-runtime", "wdksetup",
                                                                        "uninstall","uninst", "unins000","cmd.exe", "control.exe"};


        /// <summary>
        /// Builds one InstalledProgram for each usable shortcut. A null scan result gives an empty
        /// list. An exception on one shortcut is logged only as its message, and the loop moves on
        /// to the next shortcut.
        /// </summary>
        public List<InstalledProgram> GetInstallAppsFromShutcut(StringBuilder logstr)
        {
            var result = new List<InstalledProgram>();

            logstr.AppendLine("Begin GetInstallAppsFromShutcut");
            var shortcuts = StartMenuScanner.ScanAllShortcuts(logstr);
            if (shortcuts != null)
            {
                foreach (var shortcut in shortcuts)
                {
                    try
                    {
                        var item = new InstalledProgram();
                        item.DisplayName = shortcut.DisplayName;
                        item.OrginName = shortcut.OrginName;

                        logstr.AppendLine("shortcut displayname:" + shortcut.DisplayName);
                         
                        

                        // 获取路径
                        string path = shortcut.TargetPath;

                        // These filters run on the raw target before environment expansion, so a
                        // `%...%` path is tested in its unexpanded form. The `.exe` test is
                        // case-insensitive through ToLower.
                        if (string.IsNullOrEmpty(path) || !path.ToLower().EndsWith(".exe")
                            || IgnoreIconPath.Exists(ignorePath =>
                                             path.IndexOf(ignorePath, StringComparison.OrdinalIgnoreCase) >= 0))
                        {

                            continue;
                        }

                        // The process name is taken before expansion, which still works on
                        // variable paths: "%ProgramFiles%\Foo\bar.exe" gives "bar".
                        item.ProcessName = System.IO.Path.GetFileNameWithoutExtension(path);
                        // Expansion is attempted only when a '%' is present. Variables the
                        // environment does not define are left as written.
                        if (path.Contains("%"))
                        {
                            path = Environment.ExpandEnvironmentVariables(path);
                        }

                        item.InstallLocation = path;


                        // 获取图标路径
                        if (!string.IsNullOrEmpty(shortcut.IconPath))
                        {
                            
                            if (shortcut.IconPath.Contains("%"))
                            {
                                string expandEnvironmentVariables = Environment.ExpandEnvironmentVariables(shortcut.IconPath);
                                item.IconPath = expandEnvironmentVariables;
                            }
                            else
                            {
                                item.IconPath =shortcut.IconPath;
                            }
                            
                        }
                        else
                        {
                            item.IconPath = path;
                        }

                        item.IconPath= item.IconPath;

                        if (!string.IsNullOrEmpty(item.IconPath))
                        {
                            result.Add(item);
                        }


                    }
                    catch (Exception ex)
                    {
                        logstr.Append(ex.Message);
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Only entries treated as packaged apps that also got an icon path are returned. Any
        /// exception outside the per-item handler ends the scan silently, and the items collected
        /// so far are still returned.
        /// </summary>
        public IEnumerable<InstalledProgram> GetInstalledApps(StringBuilder logstr)
        {
            var result = new List<InstalledProgram>();

            Shell32.Shell shell = null;
            Shell32.Folder shell_folder = null;
            Shell32.FolderItems shell_items = null;

            try
            {
                shell = new Shell32.Shell();

                // The namespace is addressed by a class identifier. If Shell32 returns null for
                // it, nothing is read and the result stays empty.
                shell_folder = shell.NameSpace(@"shell:::{4234d49b-0245-4df3-b780-3893943456e1}");
                var isUWP=false;
                if (shell_folder != null)
                {
                    shell_items = shell_folder.Items();
                    int count = shell_items.Count;
                    logstr.AppendLine("Get App from shell, App Items Count:"+count.ToString());
                    foreach (Shell32.FolderItem2 item in shell_items)
                    {
                        try
                        {
                            // isUWP is declared outside the loop, so it must be reset here, or one
                            // packaged item would mark every later item.
                            isUWP = false;
                            if (item == null) continue;

                            // 获取 AppUserModel.ID
                            var appUserModelId = item.ExtendedProperty("System.AppUserModel.ID") as string;
                            // Items without an AppUserModel.ID cannot be traced to a package and
                            // are skipped.
                            if (string.IsNullOrEmpty(appUserModelId))
                            {
                                logstr.AppendLine("appUserModelId is null or empty");
                                continue;

                            }
                                

                            // 忽略 Windows 和微软相关的
                            if (appUserModelId.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase) ||
                                appUserModelId.StartsWith("Microsoft.Windows.", StringComparison.OrdinalIgnoreCase))
                            {
                                logstr.AppendLine("ignor 0 "+ appUserModelId);
                                continue;

                            }
                                

                            // An item with no link target falls back to its shell path and is
                            // classed as a packaged app. Anything with a target is treated as a
                            // desktop program.
                            var path = item.ExtendedProperty("System.Link.TargetParsingPath") as string;
                            if (string.IsNullOrEmpty(path))
                            {
                                path = item.Path;
                                isUWP = true;
                            }
                            
                            // The IsNullOrEmpty guard keeps the ignore test from calling IndexOf
                            // on a null fallback path.
                            if (!string.IsNullOrEmpty(path) && 
                                IgnoreIconPath.Exists(ignorePath =>
                                        path.IndexOf(ignorePath, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                logstr.AppendLine("ignor 1 "+ path);
                                continue;

                            }
                                
                            // Desktop entries that point at anything other than an `.exe` are
                            // logged and skipped.
                            if (!isUWP && !path.ToLower().EndsWith(".exe"))
                            {
                                logstr.AppendLine("ignor 2 "+ path);
                                continue;

                            }
                                
                            var program = new InstalledProgram
                            {
                                DisplayName = item.Name,
                                OrginName = path,
                                IsUWP = isUWP,

                                InstallLocation = path
                            };

                            logstr.AppendLine("Get App from shell, program dispalyname:"+ item.Name);

                            if (isUWP)
                            {
                                // 处理UWP应用
                                
                                var uwpinfo = GetAppxManifestInfo(item);
                                if (uwpinfo != null)
                                {
                                    program.ProcessName = uwpinfo.ProcessName;

                                    // IconPath is still null at this point, so a missing logo
                                    // leaves it null and the entry is dropped below.
                                    program.IconPath = uwpinfo.LogoPath??program.IconPath;

                                }

                                
                                
                            }

                            // Only packaged apps with a resolved logo are added. Desktop entries
                            // that passed the earlier filters are logged but never added here.
                            if (isUWP && !string.IsNullOrEmpty(program.IconPath))
                            {
                                result.Add(program);
                            }

                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Each item's COM reference is released in finally, so it is also
                            // released on every continue and after a swallowed exception.
                            if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            finally
            {
                // References are released in reverse order of acquisition: items, then folder,
                // then shell.
                if (shell_items != null && Marshal.IsComObject(shell_items)) Marshal.ReleaseComObject(shell_items);
                if (shell_folder != null && Marshal.IsComObject(shell_folder)) Marshal.ReleaseComObject(shell_folder);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }

            return result;
        }

        /// <summary>
        /// Returns null both when reading the property throws and when its value is not a string.
        /// </summary>
        private string GetPropertyOrDefault(Shell32.FolderItem2 item, string propertyName)
        {
            try
            {
                return item.ExtendedProperty(propertyName) as string;
            }
            catch
            {
                return null;
            }
        }




        /// <summary>
        /// The family name is everything before the first '_'. For example,
        /// "Contoso.App_abc123!App" gives "Contoso.App". The current-user hive is searched first
        /// and the machine hive second, and any registry exception yields null.
        /// </summary>
        private string GetPackageRootFromAppModelId(string appModelId)
        {
            if (string.IsNullOrEmpty(appModelId)) return null;

            var familyName = appModelId.Split('_')[0];

            try
            {
                // 先查当前用户的注册表
                string path = GetPackageRootFromRegistry(familyName, Microsoft.Win32.RegistryHive.CurrentUser);
                if (!string.IsNullOrEmpty(path)) return path;
                // 再查全局
                return GetPackageRootFromRegistry(familyName, Microsoft.Win32.RegistryHive.LocalMachine);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从注册表查询 PackageFamilyName 对应的安装目录
        /// </summary>
        private string GetPackageRootFromRegistry(string packageFamilyName, Microsoft.Win32.RegistryHive hive)
        {
            // The first package key that starts with the family name followed by '_' and whose
            // root folder exists wins.
            foreach (string key in RegistryHelper.GetSubKeyNames(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages", hive))
            {
                // Requiring the '_' after the family name keeps "Contoso.App" from matching a key
                // such as "Contoso.AppPlus_…".
                if (key.StartsWith(packageFamilyName + "_", StringComparison.OrdinalIgnoreCase))
                {
                    string root = RegistryHelper.GetValue(
                        $@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\{key}",
                        "PackageRootFolder",
                        hive
                    ) as string;

                    // A registered root whose folder no longer exists is skipped, and the next
                    // matching key is tried.
                    if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                        return root;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns an AppxManifestInfo on every path, never null. Fields stay unset when the ID,
        /// package root or manifest is missing, or when parsing throws.
        /// </summary>
        private AppxManifestInfo GetAppxManifestInfo(Shell32.FolderItem2 item)
        {
            var result = new AppxManifestInfo();
            try
            {
                // 1. 获取 AppUserModel.ID
                var appUserModelId = item.ExtendedProperty("System.AppUserModel.ID") as string;
                if (string.IsNullOrEmpty(appUserModelId))
                    return result;

                // 2. 从 AppModelId 推导 PackageRoot
                string packageRoot = GetPackageRootFromAppModelId(appUserModelId);

                bool LogoPathgot = false;
                bool ProcessNameGot = false;
                // 3. 解析 AppxManifest.xml
                if (string.IsNullOrEmpty(packageRoot))
                    return result;
                string manifestPath = Path.Combine(packageRoot, "AppxManifest.xml");
                if (!File.Exists(manifestPath))
                    return result;

                XDocument manifest = XDocument.Load(manifestPath);
                // Elements are looked up in the root's default namespace, so the lookups follow
                // whichever schema namespace the manifest declares.
                XNamespace ns = manifest.Root.GetDefaultNamespace();

                // 查找 Applications
                var visualApps = manifest.Descendants(ns + "Applications").FirstOrDefault();
                if (visualApps != null)
                {
                    var visualElements = visualApps.Elements(ns + "Application");

                    
                    if (visualElements != null)
                    {
                        if (!LogoPathgot)
                        {
                            // The logo comes only from the first Application's child elements. The
                            // first child carrying a Square44x44Logo attribute that resolves to an
                            // existing file wins.
                            var visual = visualElements.FirstOrDefault();
                            var objs = visual.Elements();
                            if (objs != null)
                            {
                                foreach (var obj in objs)
                                {
                                    var atr = obj.Attribute("Square44x44Logo");
                                    if (atr != null)
                                    {
                                        var logoPath = ResolveLogo(packageRoot, atr.Value);
                                        if (!string.IsNullOrEmpty(logoPath))
                                        {
                                            result.LogoPath = logoPath;

                                            LogoPathgot = true;
                                            break;
                                        }
                                    }

                                }
                               
                            }
                            
                        }

                        if (!ProcessNameGot)
                        {
                            // Every Application with an Executable attribute contributes its file
                            // name. For example, "App.exe" and "bin\Helper.exe" give "App|Helper"
                            // after the trailing separator is trimmed.
                            foreach (var visual in visualElements)
                            {
                                var executable = visual.Attribute("Executable")?.Value;
                                if (!string.IsNullOrEmpty(executable))
                                {
                                    var fineName = Path.GetFileNameWithoutExtension(executable);
                                    result.ProcessName = result.ProcessName + fineName + "|";
                                    ProcessNameGot = true;
                                }


                            }
                            result.ProcessName=result.ProcessName.TrimEnd(new char[] { '|' });
                        }
                    }
                        
                }




                return result;
            }
            catch
            {
                return result;
            }
        }



        /// <summary>
        /// Tries the listed attributes in order on the given element and returns the first that
        /// resolves to an existing file, or null if none does.
        /// </summary>
        private string TryGetLogoPath(string packageRoot, XElement visualElements)
        {
            // 尝试多个 Logo 属性名
            string[] logoAttributes = {
                "Square150x150Logo",
                "Square44x44Logo",
                "Logo",
                "SmallLogo",
                "DefaultLogo"
            };

            foreach (var attrName in logoAttributes)
            {
                var logoAttr = visualElements.Attribute(attrName)?.Value;
                if (!string.IsNullOrEmpty(logoAttr))
                {
                    var logoPath = ResolveLogo(packageRoot, logoAttr);
                    if (!string.IsNullOrEmpty(logoPath))
                        return logoPath;
                }
            }

            return null;
        }


        /// <summary>
        /// Manifests name logos without a scale qualifier, so the qualified variants are probed,
        /// largest scale first, and for each scale the original extension first. For example,
        /// "Assets\Logo.png" tries "Assets\Logo.scale-400.png", then the ".jpg" and ".jpeg" forms,
        /// then ".scale-200", and so on. If nothing matches, the unqualified path is returned only
        /// if it exists. Any path error yields null.
        /// </summary>
        private string ResolveLogo(string packageRoot, string logoPath)
        {
            try
            {
                // 1. 拼接完整路径
                var fullPath = Path.Combine(packageRoot, logoPath);

                // 2. 处理带 scale 前缀的情况（如 .scale-200）
                var directory = Path.GetDirectoryName(fullPath);
                var fileName = Path.GetFileNameWithoutExtension(fullPath);
                var extension = Path.GetExtension(fullPath);

                // 常见的 scale 比例
                var scales = new[] { ".scale-400", ".scale-200", ".scale-150", ".scale-125", ".scale-100", "" };
                var extensions = new[] { extension, ".png", ".jpg", ".jpeg" };

                // 3. 尝试所有组合
                foreach (var scale in scales)
                {
                    foreach (var ext in extensions)
                    {
                        var candidate = Path.Combine(directory, fileName + scale + ext);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }

                // 4. 如果没找到，返回存在的原始路径
                return File.Exists(fullPath) ? fullPath : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first existing file among the item's display path, its link target and
        /// defaultPath. Next it tries the item's Software.Logo property, but only for items with an
        /// AppUserModel.ID. In all other cases, including exceptions, it returns defaultPath
        /// unchanged.
        /// </summary>
        private string GetIconPath(Shell32.FolderItem2 item, string defaultPath)
        {
            try
            {
                // 尝试通过 PKEY_ItemPathDisplay 获取规整路径
                var itemPathDisplay = item.ExtendedProperty("System.ItemPathDisplay") as string;
                var targetPath = item.ExtendedProperty("System.Link.TargetParsingPath") as string;

                // 优先使用可用路径
                foreach (var path in new[] { itemPathDisplay, targetPath, defaultPath }.Where(p => !string.IsNullOrEmpty(p)))
                {
                    if (File.Exists(path))
                        return path;
                }

                // 对于 UWP 应用，尝试读取 System.Software.Logo
                var appUserModelId = item.ExtendedProperty("System.AppUserModel.ID") as string;
                if (!string.IsNullOrEmpty(appUserModelId))
                {
                    var iconPath = item.ExtendedProperty("System.Software.Logo") as string;
                    if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                        return iconPath;
                }

                return defaultPath;
            }
            catch
            {
                return defaultPath;
            }
        }
      
       
    }
}
