using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities
{
    public static class DirectoryUtil
    {
        /// <summary>
        /// Deletes the folder and all it holds; with folders to keep, deletes everything under it except those
        /// (and their parents). Failures are logged; false when something remains.
        /// </summary>
        public static bool TryDeleteDirectory(string path, params string[] keep)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return true;
                }

                var kept = (keep ?? new string[0]).Select(k => Path.GetFullPath(k).TrimEnd('/', '\\')).ToArray();
                var full = Path.GetFullPath(path).TrimEnd('/', '\\');
                if (!kept.Any(k => k.StartsWith(full, StringComparison.OrdinalIgnoreCase)))
                {
                    Directory.Delete(full, true);
                    return true;
                }

                var all = true;
                foreach (var child in Directory.GetDirectories(full))
                {
                    if (!kept.Any(k => k.Equals(Path.GetFullPath(child).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)))
                    {
                        all &= TryDeleteDirectory(child, keep);
                    }
                }

                return all;
            }
            catch (Exception e)
            {
                Logger.Warn($"TryDeleteDirectory {path}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the folder's files and subfolders into the target folder, overwriting; false when a copy fails.
        /// </summary>
        public static bool CopyFolder(string source, string target)
        {
            try
            {
                Directory.CreateDirectory(target);
                foreach (var file in Directory.GetFiles(source))
                {
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }

                return Directory.GetDirectories(source)
                    .All(folder => CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder))));
            }
            catch (Exception e)
            {
                Logger.Warn($"CopyFolder {source} to {target}: {e.Message}");
                return false;
            }
        }
    }
}
