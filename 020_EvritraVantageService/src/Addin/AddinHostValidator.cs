/*
 * Chooses, copies and holds open the host executables that add-ins run in.
 * ValidateAndLockAddinHosts must run first: it opens each shipped host with a FileLocker and keeps
 * the lock only when CvHelper accepts the file. CopyAndLockAddinHost refuses any source host not
 * locked that way. GetAddinHostPath maps the add-in assembly's architecture, adjusted by cloud
 * remaps, to a shipped host and copies it and its .config to a per-add-in name. It compares bytes
 * while the copies are locked and keeps the lockers in LockedHosts until ReleaseAddinHost.
 */
using GarneVel.RpcCommon;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Vanara.PInvoke;
using Evritra.CertificateValidation.PInvoke;
using ProcessorArchitecture = System.Reflection.ProcessorArchitecture;

namespace Evritra.VantageService.Addin
{
    internal class AddinHostValidator
    {
        //lock the file here, to make sure the host exe is not deleted or replaced
        //we put them here, so they won't be disposed by the garbage collector
        private static readonly ConcurrentDictionary<string, FileLocker[]> LockedHosts = new ConcurrentDictionary<string, FileLocker[]>();

        /// <summary>
        /// Keys are upper-cased ProcessorArchitecture names, plus "ARM64" and "EX", which are
        /// reached only through the mapping below or a cloud remap.
        /// </summary>
        private static readonly Dictionary<string, string> AddinHostMap = new Dictionary<string, string>()
        {
            ["ARM64"] = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHost.exe",
            ["AMD64"] = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHost.Amd64.exe",
            ["X86"] = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHost.x86.exe",

            //return x64 host for MSIL app to support prism
            ["MSIL"] = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHost.Amd64.exe",

            //interim solution for X86 Binary
            ["EX"] = AppDomain.CurrentDomain.BaseDirectory + "\\GarneVel.AddinHostEx.exe",
        };

        /// <summary>
        /// A host that fails validation is logged and left unlocked. Any later GetAddinHostPath
        /// that resolves to it then throws in CopyAndLockAddinHost.
        /// </summary>
        public static void ValidateAndLockAddinHosts()
        {
            foreach (var host in AddinHostMap.Values)
            {
                LockAndValidate(host);
            }
        }

        public static string GetAddinHostPath(string addinPath, AddinManifest addin)
        {
            if (!File.Exists(addinPath))
            {
                throw new FileNotFoundException("the addin is not on the machine.", addinPath);
            }

            // Reads the architecture from the assembly's metadata; a file that is not a managed
            // assembly makes this throw.
            var assemblyName = AssemblyName.GetAssemblyName(addinPath);
            var arch = assemblyName.ProcessorArchitecture.ToString().ToUpperInvariant();
            switch (assemblyName.ProcessorArchitecture)
            {
                // An assembly reporting None is treated as ARM64.
                case ProcessorArchitecture.None:
                    arch = "ARM64";
                    break;
                case ProcessorArchitecture.MSIL:
                    // For MSIL: an ARM64 process with ArmReady gives ARM64, otherwise Prefer32Bit
                    // gives X86, otherwise the key stays "MSIL", which maps to the Amd64 host.
                    if (ProcessInfo.ProcessArchitecture == Arch.ARM64 && addin.ArmReady)
                    {
                        arch = "ARM64";
                        break;
                    }

                    if (addin.Prefer32Bit)
                    {
                        arch = "X86";
                    }

                    break;
                default:
                    break;
            }

            // A remap applies only when MinimumVersion <= version < MaxVersion. For example, with
            // bounds 1.0 and 2.0, version 1.5 is remapped and 2.0 is not.
            if (Subscription.SubscriptionManager.CloudConfig.HostRemap.TryGetValue(arch, out var remap) && remap.TryGetValue(addin.Name, out var host))
            {
                // A version string that System.Version cannot parse throws here.
                var addinVersion = new Version(addin.Version);
                if (host.MinimumVersion <= addinVersion && addinVersion < host.MaxVersion)
                {
                    arch = host.Replace;
                }
            }

            // Architectures with no entry, such as IA64 or Arm, end here.
            if (!AddinHostMap.TryGetValue(arch, out var hostFilePath))
            {
                throw new PlatformNotSupportedException($"{arch} is not supported in our platform");
            }

            // Each add-in gets its own copy of the host exe, for example
            // "GarneVel-(Foo).exe" for "GarneVel.Foo", so its processes can be told
            // apart by name.
            var newHostFilePath = AppDomain.CurrentDomain.BaseDirectory +
                                  $"\\GarneVel-({addin.Name.Replace("GarneVel.", string.Empty)}).exe";

            CopyAndLockAddinHost(hostFilePath, newHostFilePath);
            return Path.GetFullPath(newHostFilePath);
        }

        /// <summary>
        /// Any exception while disposing is caught once for the whole loop and logged as a warning.
        /// </summary>
        public static void ReleaseAllAddinHosts()
        {
            try
            {
                foreach (var lockers in LockedHosts.Values)
                {
                    foreach (var locker in lockers)
                    {
                        locker.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the same per-add-in path as GetAddinHostPath. Dropping its lockers lets that
        /// copy be replaced or deleted.
        /// </summary>
        public static void ReleaseAddinHost(AddinManifest addin)
        {
            var newHostFilePath = AppDomain.CurrentDomain.BaseDirectory +
                                  $"\\GarneVel-({addin.Name.Replace("GarneVel.", string.Empty)}).exe";
            if (LockedHosts.TryRemove(newHostFilePath, out var lockers))
            {
                foreach (var fileLocker in lockers)
                {
                    fileLocker.Dispose();
                }
            }
        }

        private static void CopyAndLockAddinHost(string originalHost, string targetHostPath)
        {
            // The source must already be locked by LockAndValidate; anything else is refused.
            if (!LockedHosts.ContainsKey(originalHost))
            {
                throw new PlatformNotSupportedException($"{originalHost} Cruptted! will not load addin");
            }

            // A copy already locked and verified is reused without touching the files.
            if (LockedHosts.ContainsKey(targetHostPath))
            {
                LogUtil.Logger.Trace()?.Invoke(targetHostPath + " is created and trusted!");
                return;
            }

            // FileIdentical is false when the target is missing or unreadable, so a missing copy
            // is created here.
            if (!FileIdentical(originalHost, targetHostPath))
            {
                if (File.Exists(targetHostPath))
                {
                    File.Delete(targetHostPath);
                }

                File.Copy(originalHost, targetHostPath);
            }

            var newHostConfigPath = targetHostPath + ".config";
            var originalHostConfig = originalHost + ".config";

            // The config is hard-linked to the original where possible, with a plain copy if
            // linking fails.
            if (!FileIdentical(newHostConfigPath, originalHostConfig))
            {
                if (File.Exists(newHostConfigPath))
                {
                    File.Delete(newHostConfigPath);
                }

                if (!Kernel32.CreateHardLink(newHostConfigPath, originalHostConfig, null))
                {
                    File.Copy(originalHostConfig, newHostConfigPath);
                }
            }

            FileLocker newLocker = null;
            FileLocker cfgLocker = null;
            try
            {
                // Contents are compared only after the lock is taken, so the verified bytes cannot
                // change before the host runs.
                newLocker = new FileLocker(targetHostPath);
                if (!FileIdentical(originalHost, targetHostPath))
                {
                    newLocker.Dispose();
                    throw new PlatformNotSupportedException($"{targetHostPath} Not trusted!! will not load addin");
                }

                cfgLocker = new FileLocker(newHostConfigPath);
                if (!FileIdentical(originalHostConfig, newHostConfigPath))
                {
                    cfgLocker.Dispose();
                    throw new PlatformNotSupportedException($"{newHostConfigPath} Not trusted!! will not load addin");
                }

                // Both lockers are stored together so that ReleaseAddinHost frees the exe and its
                // config as a pair.
                LockedHosts[targetHostPath] = new[] { newLocker, cfgLocker };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
                newLocker?.Dispose();
                cfgLocker?.Dispose();
                // Rethrown so GetAddinHostPath fails instead of returning an unverified path.
                throw;
            }
        }

        /// <summary>
        /// Returns true and keeps the lock only for a trusted file. On distrust or any exception,
        /// the lock is released and false is returned.
        /// </summary>
        private static bool LockAndValidate(string hostExe)
        {
            if (LockedHosts.ContainsKey(hostExe))
            {
                return true;
            }

            FileLocker locker = null;
            try
            {
                locker = new FileLocker(hostExe);
                if (CvHelper.IsAssemblyTrusted(hostExe, out var error, null))
                {
                    LockedHosts[hostExe] = new[] { locker };
                    return true;
                }

                LogUtil.Logger.Error(error);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            locker?.Dispose();
            return false;
        }

        /// <summary>
        /// Compares length first, then byte by byte. Any open or read failure, including a missing
        /// file, gives false.
        /// </summary>
        private static bool FileIdentical(string file1, string file2)
        {
            try
            {
                using (var stream1 = new FileStream(file1, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var stream2 = new FileStream(file2, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream1.Length != stream2.Length)
                    {
                        return false;
                    }

                    int byte1;
                    int byte2;
                    do
                    {
                        byte1 = stream1.ReadByte();
                        byte2 = stream2.ReadByte();
                    }
                    while (byte1 == byte2 && byte1 != -1);

                    // Both reads return -1 only at the common end, which means every byte matched.
                    return byte1 == byte2;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Trace(ex.Message);
            }

            return false;
        }
    }
}
