/*
 * Fills each client's root folder under UpdateManager.AppsLocation with file symbolic links to the
 * newest version of every app in its Packages folder, and keeps an open handle on each link.
 * InitLinkFiles walks the folders and calls CreateSymbolicLink for each file. That call removes
 * any old link, creates the new one and locks it through LockFile. The handles live in
 * LinkFileHandles under a normalised path, and UnLockFile must release a link's handle before the
 * link can be deleted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Evritra.VantageService.Utilities.LogUtil;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    /// <summary>
    /// Implementation reference: https://learn.microsoft.com/en-us/windows/win32/procthread/child-processes
    /// The linked files are kept locked, so external programs that use the Web App can't overwrite/delete the files we use.
    /// We are manually locking the files because hardlinks/symlinks do not copy the files.
    /// </summary>
    public class LinkFileHelper
    {
        /// <summary>
        /// Maps a full, lowercased path to the open handle that locks it. LockFile adds entries and
        /// UnLockFile removes and disposes them. Both normalise paths the same way, so different
        /// casing or relative forms of one path reach the same entry.
        /// </summary>
        public static ConcurrentDictionary<string, SafeHFILE> LinkFileHandles { get; } = new ConcurrentDictionary<string, SafeHFILE>();

        public static void InitLinkFiles()
        {
            try
            {
                // With no apps folder there is nothing to link, so initialisation ends without
                // logging.
                if (!Directory.Exists(UpdateManager.AppsLocation))
                {
                    return;
                }
                foreach (var clientDir in new DirectoryInfo(UpdateManager.AppsLocation).GetDirectories())
                {
                    // Each client has its own try block, so a failure in one client's folder is
                    // logged and the loop moves on to the next client.
                    try
                    {
                        var packageDir = Path.Combine(clientDir.FullName, "Packages");
                        if (!Directory.Exists(packageDir))
                        {
                            continue;
                        }
                        foreach (var appDir in new DirectoryInfo(packageDir).GetDirectories())
                        {
                            // Picks the highest folder name that parses as a Version, compared
                            // numerically. With folders 1.9.0, 1.10.0 and beta, beta is skipped
                            // and 1.10.0 wins, where an ordinal string sort would pick 1.9.0.
                            var latestAppDir = appDir.GetDirectories().Where(dir => Version.TryParse(dir.Name, out _))
                                .OrderByDescending(dir => Version.Parse(dir.Name)).FirstOrDefault();

                            if (latestAppDir == null) continue;
                            foreach (var file in latestAppDir.GetFiles())
                            {
                                // Links go straight into the client folder, so if two apps have a
                                // file with the same name, the later app's link replaces the
                                // earlier one.
                                CreateSymbolicLink(Path.Combine(clientDir.FullName, file.Name), file.FullName);
                            }
                        }
                        // Runs once per client after all its apps are linked, with the folder name
                        // lowercased to match the client ids used by the request handlers.
                        UpdateManager.UpdateVersionFile(clientDir.Name.ToLowerInvariant());
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Warn($"Exception while init Symbolic Link. Exception: {ex.Message}");
                    }
                }
            }
            catch (TargetInvocationException te)
            {
                // Only TargetInvocationException is caught at this level; other errors from
                // listing AppsLocation reach the caller.
                LogUtil.Logger.Warn(te.Message);
            }

        }

        public static void CreateSymbolicLink(string linkFile, string targetFile)
        {
            try
            {
                // Any existing link at the path is unlocked and deleted first, so the new link can
                // be created at that path.
                RemoveSymbolicLink(linkFile);
                Kernel32.CreateSymbolicLink(linkFile, targetFile, SymbolicLinkType.SYMBOLIC_LINK_FLAG_FILE);
                // The new link is locked at once, so it is tracked in LinkFileHandles for later
                // removal.
                LockFile(linkFile);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while create Symbolic Link. Exception: {ex.Message}");
            }
        }
        public static void RemoveSymbolicLink(string linkFile)
        {
            try
            {
                if (File.Exists(linkFile))
                {
                    // The lock handle shares only read access, so it must be released before
                    // File.Delete can remove the file.
                    UnLockFile(linkFile);
                    File.Delete(linkFile);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while remove Symbolic Link. Exception: {ex.Message}");
            }

        }
        public static string GetSourceFile(string linkFile)
        {
            try
            {
                // Without FILE_FLAG_OPEN_REPARSE_POINT the open follows the link, so the handle,
                // and the final path read from it, refer to the target file.
                using var linkHandle = CreateFile(linkFile, Kernel32.FileAccess.FILE_GENERIC_READ,
                    FileShare.Read, null, FileMode.Open, FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS);
                var buffer = new StringBuilder(1024);
                var length = GetFinalPathNameByHandle(linkHandle, buffer, 1024, FinalPathNameOptions.FILE_NAME_NORMALIZED);
                var targetPath = string.Empty;
                if (length != 0)
                {
                    targetPath = buffer.ToString();
                }

                // The final path comes back in extended-length form, so \\?\C:\A\b.js becomes
                // C:\A\b.js. A zero length leaves the empty string, which is then returned.
                if (targetPath.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                {
                    targetPath = targetPath.Substring(4);
                }

                return targetPath;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while remove link source file. Exception: {ex.Message}");
            }

            return string.Empty;
        }

        public static void LockFile(string filePath)
        {
            try
            {
                filePath = NormalizeFilePath(filePath);
                // A link is opened as the link itself, through FILE_FLAG_OPEN_REPARSE_POINT, so
                // the handle sits on the link entry rather than its target; ordinary files are
                // opened normally.
                var isLink = (File.GetAttributes(filePath) & FileAttributes.ReparsePoint) ==
                             FileAttributes.ReparsePoint;
                var handle = CreateFile(filePath, Kernel32.FileAccess.FILE_GENERIC_READ,
                    FileShare.Read, null, FileMode.Open,
                    isLink ? FileFlagsAndAttributes.FILE_FLAG_OPEN_REPARSE_POINT :FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL);
                var error = GetLastError();
                if (!error.Succeeded)
                {
                    LogUtil.Logger.Warn($"Failed to Create Symbolic Link: {error}");
                    handle?.Dispose();
                    return;
                }

                // The handle is stored under the normalised path, so UnLockFile finds it with any
                // casing of the same path.
                LinkFileHandles[filePath] = handle;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while lock file. Exception: {ex.Message}");
            }
        }

        public static void UnLockFile(string linkFile)
        {
            try
            {
                linkFile = NormalizeFilePath(linkFile);
                // An unknown path does nothing; an invalid handle is dropped from the map without
                // being disposed.
                if (LinkFileHandles.TryRemove(linkFile, out var handle) && !handle.IsInvalid)
                {
                    handle.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while unlock file. Exception: {ex.Message}");
            }
        }

        // Used to remove problems with capitalization as Windows file systems are typically case-insensitive
        private static string NormalizeFilePath(string filePath)
        {
            // For example, C:\Apps\Foo\..\Bar\A.JS becomes c:\apps\bar\a.js.
            return Path.GetFullPath(filePath).ToLowerInvariant();
        }
    }
}
