/*
 * Caches text on disk and reads it back, taking a per-path lock object from StringLocker around
 * each file write and read. WriteIfChanged compares the new text with the current file content,
 * writes only when they differ, and reports whether a write happened.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.StringUtil;

namespace GarneVel.ConfigService
{
    public static class FileCacheHelper
    {
        public static bool WriteIfChanged(this string configContent, string filePath)
        {
            var directoryName = Path.GetDirectoryName(filePath);
            if (directoryName == null || !SystemSecureFolder.CreateFolder(directoryName))
            {
                return false;
            }

            // A missing or unreadable file leaves this empty, so any non-empty content gets
            // written.
            string originalContent = string.Empty;
            try
            {
                originalContent = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            try
            {
                // The read and comparison happen outside the lock; only the write is guarded.
                // Write failures are logged and reported as false.
                if (!originalContent.Equals(configContent))
                {
                    var lockObj = StringLocker.GetLockObject(filePath);
                    lock (lockObj)
                    {
                        File.WriteAllText(filePath, configContent);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Unlike WriteIfChanged, this method lets read failures propagate to the caller.
        /// </summary>
        public static string ReadCacheContent(this string filePath)
        {
            var lockObj = StringLocker.GetLockObject(filePath);
            lock (lockObj)
            {
                return File.ReadAllText(filePath);
            }
        }
    }
}
