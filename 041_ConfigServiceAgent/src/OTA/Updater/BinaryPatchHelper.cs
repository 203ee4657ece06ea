/*
 * Turns an extracted delta package into a full file set by applying bsdiff patches in place. Each
 * file in the patch folder is paired with the source file at the same relative path; it is read as
 * a patch against that source file and overwritten with the patched result. Files with no
 * counterpart in the source folder are left as they are. Apply logs any exception and reports it
 * as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BsDiff;
using Evritra.VantageService.Utilities.LogUtil;

namespace ConfigServiceAgent.OTA.Updater
{
    public class BinaryPatchHelper
    {
        public static bool Apply(string sourceDir, string patchDir)
        {
            try
            {
                ApplyPatch(sourceDir, patchDir, patchDir);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }

            return false;
        }

        private static void ApplyPatch(string baseDir, string patchDir, string outDir)
        {
            // Source paths go into a set so that each patch file can be matched by its relative
            // path.
            var inheritFiles = EnumerateFileRelativePaths(baseDir).ToHashSet();
            foreach (var relativePath in EnumerateFileRelativePaths(patchDir))
            {
                if (!inheritFiles.Contains(relativePath))
                {
                    continue;
                }
                
                // The patch is read fully into memory first, because File.Create below truncates
                // this same file; Apply passes the patch folder as the output folder too.
                var patchContent = File.ReadAllBytes(Path.Combine(patchDir, relativePath));
                var patchDestPath = Path.Combine(outDir, relativePath);
                var parentDir = Path.GetDirectoryName(patchDestPath);
                if (parentDir != null)
                {
                    CreateIfNotExist(parentDir); 
                    using (var output = File.Create(patchDestPath))
                    {
                        using (var inputStream = File.OpenRead(Path.Combine(baseDir, relativePath)))
                        {
                            // The factory hands the patcher a new stream over the in-memory patch
                            // bytes on every call.
                            BinaryPatch.Apply(inputStream, () => new MemoryStream(patchContent), output);
                        }
                    }
                    
                }
                
            }
        }

        private static IEnumerable<string> EnumerateFileRelativePaths(string sourceDir)
        {
            return Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories).Select(p => ResolveRelativePath(sourceDir, p));
        }

        private static string ResolveRelativePath(string dirPath, string path)
        {
            var di = new DirectoryInfo(dirPath);
            var fi = new FileInfo(path);
            // Strips the folder's full path and any leading separators, so base\sub\x.dll under
            // base becomes sub\x.dll.
            return fi.FullName.Replace(di.FullName, string.Empty).TrimStart('\\', '/');
        }

        private static void CreateIfNotExist(string dir)
        {
            var di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();
            }
        }
    }
}
