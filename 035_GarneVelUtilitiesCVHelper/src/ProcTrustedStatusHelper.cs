/*
 * Decides whether a calling process, identified by its process id, is trusted, and caches one
 * result per pid until that process exits. IsTrusted looks up or creates a lazily built entry per
 * pid. The first caller runs Build, which attaches an exit monitor and then calls Evaluate, and
 * concurrent callers for the same pid wait on that single run. Evaluate resolves the executable
 * path twice around a file lock and rejects mismatched or reparse-point paths. It then accepts
 * either a signed binary that passes the license check or a packaged app matched against
 * TrustedApps. When a monitored process exits, its entry is evicted and its Process disposed, so a
 * reused pid is evaluated afresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using GarneVel.Utilities.CVHelper.Validation;
using GarneVel.Utilities.CVHelper.VantageLicense;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace GarneVel.Utilities.CVHelper;

public static class ProcTrustedStatusHelper
{
    /// <summary>
    /// GetOrAdd may call its factory more than once under a race, but only one Lazy is published
    /// per pid, so Build runs at most once per pid.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, Lazy<ValidationEntry>> ValidationCache =
        new ConcurrentDictionary<uint, Lazy<ValidationEntry>>();

    /// <summary>
    /// Maps lower-cased package family names to the minimum accepted file version; keys must stay
    /// lower case because every lookup lower-cases the name first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Version> TrustedApps =
        new ConcurrentDictionary<string, Version>
        {
            ["e046963f.lenovocompanion_k1h2ywk1493x8"] = new Version("10.2508.0"),
            ["e046963f.lenovocompanionbeta_k1h2ywk1493x8"] = new Version("10.2508.0"),
            ["e046963f.lenovosettingsforenterprise_k1h2ywk1493x8"] = new Version("10.2508.0")
        };

    /// <summary>
    /// Build trusts this pid immediately, with no checks and no exit monitor.
    /// </summary>
    private static readonly uint SelfPid = (uint)Process.GetCurrentProcess().Id;

    public static bool IsTrusted(uint pid, out HashSet<string> permittedAddins)
    {
        // Untrusted results are cached too. An entry built without an attached monitor has no
        // Exited hook, so nothing removes it. permittedAddins is null except for signed binaries
        // whose license check filled it.
        ValidationEntry entry = ValidationCache.GetOrAdd(pid, BuildLazy).Value;
        permittedAddins = entry.PermittedAddins;
        return entry.IsTrusted;
    }

    public static void UpdateTrustedApps(Dictionary<string, string> dict)
    {
        if (dict == null)
        {
            return;
        }

        try
        {
            foreach (var kv in dict)
            {
                // Pairs are applied in order, so a value that Version.Parse rejects stops the
                // loop. For example, {"a":"1.0","b":"x","c":"2.0"} stores only a, and the error is
                // merely logged.
                TrustedApps[kv.Key.ToLowerInvariant()] = Version.Parse(kv.Value);
            }
        }
        catch (Exception e)
        {
            LogUtil.Logger.Warn(e.Message);
        }
    }

    private static Lazy<ValidationEntry> BuildLazy(uint pid)
    {
        return new Lazy<ValidationEntry>(() => Build(pid), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private static ValidationEntry Build(uint pid)
    {
        if (pid == SelfPid)
        {
            return ValidationEntry.Trusted(null, null);
        }

        // The finally block logs the elapsed time on every return path, including early ones.
        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            // The monitor is attached before evaluation so that an exit during the checks still
            // evicts the entry; null means the process is gone or inaccessible.
            Process monitoredProcess = AttachExitMonitor(pid);

            if (monitoredProcess == null)
            {
                return ValidationEntry.Untrusted(null);
            }

            Verdict verdict = Evaluate(pid);

            return verdict.IsTrusted
                ? ValidationEntry.Trusted(monitoredProcess, verdict.PermittedAddins)
                : ValidationEntry.Untrusted(monitoredProcess);
        }
        finally
        {
            LogUtil.Logger.Info($"validate client cost: {stopwatch.ElapsedMilliseconds}");
        }
    }

    private static Verdict Evaluate(uint pid)
    {
        try
        {
            // The path is read once before the lock and again after FileLocker is held;
            // MatchFileSystemAttack compares the two reads to catch the file being moved between
            // them, so the second read must stay after the lock.
            string fullPath = Path.GetFullPath(ProcessHelper.GetProcessFullPath(pid));
            using var __ = new RpcImpersonateHelper();
            using var _ = new FileLocker(fullPath);
            string verifiedFullPath = Path.GetFullPath(ProcessHelper.GetProcessFullPath2((int)pid));

            if (MatchFileSystemAttack(fullPath, verifiedFullPath))
            {
                return Verdict.Untrusted;
            }

            if (TryValidateSignedProcess(fullPath, out HashSet<string> allowedAddins))
            {
                return Verdict.Trusted(allowedAddins);
            }

            // Binaries that fail the signed route fall through to the package checks, whose
            // success grants no add-in list.
            return TryValidateUwpProcess(pid, fullPath) ? Verdict.Trusted(null) : Verdict.Untrusted;
        }
        catch (Exception)
        {
            // Any failure here, such as a path that cannot be resolved or locked, yields
            // untrusted.
            return Verdict.Untrusted;
        }
    }

    private static bool TryValidateSignedProcess(string fullPath, out HashSet<string> allowedAddins)
    {
        allowedAddins = null;

        // The signature check comes first. If no license is required, allowedAddins stays null and
        // the binary is still trusted.
        if (!CvHelper.IsAssemblyTrusted(fullPath, out _))
        {
            return false;
        }

        if (ClientLicenseValidator.IsLicenseRequired(fullPath) &&
            !ClientLicenseValidator.IsLicenseTrusted(fullPath, out allowedAddins))
        {
            LogUtil.Logger.Error($"{fullPath}, License Not trusted!!!");
            return false;
        }

        return true;
    }

    private static bool TryValidateUwpProcess(uint pid, string fullPath)
    {
        string pfn = WinRtUtil.GetPackageFamilyName(pid);
        if (pfn == null)
        {
            return false;
        }

        // Escaping the Windows directory and trimming its trailing backslash yields an anchored
        // pattern with exactly one separator, for example matching
        // C:\Windows\System32\backgroundTaskHost.exe.
        string taskHostPath = Regex.Escape(Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\'));
        string taskHostRegex = $@"^{taskHostPath}\\Sys\w+\\backgroundTaskHost\.exe$";

        // A matching task host is trusted whenever its package is listed, with no version check.
        // Any other path must pass IsTrustedApp's file-version test. The one-second timeout bounds
        // the regex match.
        return (Regex.IsMatch(fullPath, taskHostRegex,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) &&
                TrustedApps.ContainsKey(pfn.ToLowerInvariant())) ||
               IsTrustedApp(pfn, fullPath);
    }

    private static bool IsTrustedApp(string pfn, string fullPath)
    {
        try
        {
            if (!TrustedApps.TryGetValue(pfn.ToLowerInvariant(), out Version minVersion))
            {
                return false;
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(fullPath);
            var version = new Version(fileVersionInfo.FileMajorPart,
                fileVersionInfo.FileMinorPart,
                fileVersionInfo.FileBuildPart);

            return version >= minVersion;
        }
        catch (Exception e)
        {
            LogUtil.Logger.Warn(e.Message);
        }

        return false;
    }

    private static bool MatchFileSystemAttack(string fullPath, string verifiedFullPath)
    {
        // A null second lookup, or paths that differ other than in letter case, rejects the
        // process.
        if (verifiedFullPath == null || !verifiedFullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
        {
            LogUtil.Logger.Warn("FileMove attack detected!!");
            return true;
        }

        // Rejects the file itself being a reparse point such as a symbolic link.
        if ((File.GetAttributes(verifiedFullPath) & FileAttributes.ReparsePoint) != 0)
        {
            LogUtil.Logger.Warn("Symbolic attack detected!!");
            return true;
        }

        return false;
    }

    private static Process AttachExitMonitor(uint pid)
    {
        Process process = null;

        try
        {
            process = Process.GetProcessById((int)pid);
            if (process.HasExited)
            {
                DisposeMonitoredProcess(process);
                return null;
            }

            // Exited is raised only when EnableRaisingEvents is set.
            process.EnableRaisingEvents = true;
            process.Exited += OnMonitoredProcessExited;

            // Closes the exit hook that can fire before the subscription is installed.
            if (process.HasExited)
            {
                DisposeMonitoredProcess(process);
                return null;
            }

            return process;
        }
        catch (Exception)
        {
            // process is still null if GetProcessById threw; DisposeMonitoredProcess ignores null.
            DisposeMonitoredProcess(process);
            return null;
        }
    }

    private static void OnMonitoredProcessExited(object sender, EventArgs e)
    {
        if (!(sender is Process process))
        {
            return;
        }

        // Eviction makes a later process that reuses the pid be re-validated. A created entry
        // disposes its own Process; otherwise the sender is disposed directly.
        if (ValidationCache.TryRemove((uint)process.Id, out Lazy<ValidationEntry> lazy) && lazy.IsValueCreated)
        {
            lazy.Value.Dispose();
        }
        else
        {
            DisposeMonitoredProcess(process);
        }
    }

    private static void DisposeMonitoredProcess(Process process)
    {
        if (process == null)
        {
            return;
        }

        try
        {
            // The handler is detached before disposal, and any error while detaching is swallowed
            // so that Dispose still runs.
            process.Exited -= OnMonitoredProcessExited;
        }
        catch (Exception)
        {
        }

        process.Dispose();
    }

    /// <summary>
    /// Holds Evaluate's outcome before Build pairs it with the monitored process.
    /// </summary>
    private struct Verdict
    {
        public static readonly Verdict Untrusted = new Verdict(false, null);

        private Verdict(bool isTrusted, HashSet<string> permittedAddins)
        {
            IsTrusted = isTrusted;
            PermittedAddins = permittedAddins;
        }

        public bool IsTrusted { get; }

        public HashSet<string> PermittedAddins { get; }

        public static Verdict Trusted(HashSet<string> permittedAddins)
        {
            return new Verdict(true, permittedAddins);
        }
    }

    /// <summary>
    /// Pairs a cached verdict with the Process whose Exited event evicts it; Dispose detaches the
    /// handler and disposes that Process.
    /// </summary>
    private sealed class ValidationEntry : IDisposable
    {
        private readonly Process _monitoredProcess;

        private ValidationEntry(bool isTrusted, HashSet<string> permittedAddins, Process monitoredProcess)
        {
            IsTrusted = isTrusted;
            PermittedAddins = permittedAddins;
            _monitoredProcess = monitoredProcess;
        }

        public bool IsTrusted { get; }

        public HashSet<string> PermittedAddins { get; }

        public static ValidationEntry Trusted(Process monitoredProcess, HashSet<string> allowedAddins)
        {
            return new ValidationEntry(true, allowedAddins, monitoredProcess);
        }

        public static ValidationEntry Untrusted(Process monitoredProcess)
        {
            return new ValidationEntry(false, null, monitoredProcess);
        }

        public void Dispose()
        {
            DisposeMonitoredProcess(_monitoredProcess);
        }
    }
}
