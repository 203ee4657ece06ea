/*
 * Keeps one AddinHost per user and add-in pair in a shared map keyed "user-addinName", reusing a
 * host while it is alive and creating one on demand. Each lookup resolves the run-as user and
 * builds the key: SYSTEM for elevated add-ins, otherwise the impersonated session user. It then
 * goes through GetAddinHost, which removes and disposes a dead entry before deciding whether to
 * create. Creation is serialized per add-in name by a semaphore. BlockNewInstances and
 * UnblockAddin hold creation behind a per-add-in event while that add-in is blocked. Running-host
 * queries pass no creator, so they never start a host.
 */
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.StringUtil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Vanara.PInvoke;

namespace Evritra.VantageService.Addin
{
    internal class AddinHostManager
    {
        /// <summary>
        /// Entries are keyed by "user-addinName". An entry is replaced only after GetAliveAddinHost
        /// finds it dead and removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AddinHost> AddinHostMap = new ConcurrentDictionary<string, AddinHost>();
        /// <summary>
        /// Keyed by add-in name only. A reset event blocks creation and a set event lets it
        /// proceed. Entries are added by BlockNewInstances and are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ManualResetEvent> UpdatingAddins = new ConcurrentDictionary<string, ManualResetEvent>();
        /// <summary>
        /// One semaphore per add-in name, not per user key, so creating the same add-in for
        /// different users is also serialized.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Semaphore> CreationLocks = new ConcurrentDictionary<string, Semaphore>();

        /// <summary>
        /// Returns the host for the current run-as user and starts one if none is alive. Returns
        /// null when the add-in is unknown, no user can be resolved, or creation fails.
        /// </summary>
        public static AddinHost GetByAddinName(string addinName)
        {
            var addin = SubscriptionManager.GetAddinByName(addinName);
            if (addin == null)
            {
                return null;
            }

            return GetAddinHost(addin);
        }

        /// <summary>
        /// Same lookup as GetByAddinName, but it never starts a host; null means nothing is alive
        /// for the current user.
        /// </summary>
        public static AddinHost GetRunningAddin(string addinName)
        {
            var addin = SubscriptionManager.GetAddinByName(addinName);
            if (addin == null)
            {
                return null;
            }

            return GetRunningHost(addin);
        }

        /// <summary>
        /// True when any user name from GetAllUserNames has a live host for this add-in.
        /// </summary>
        public static bool IsAddinRunning(AddinManifest addin)
        {
            var all = GetAllUserRunningHost(addin);
            return all != null && all.Any();
        }

        public static IEnumerable<AddinHost> GetAllUserRunningHost(AddinManifest addin)
        {
            // Materialized so that the empty check and the loop do not each enumerate the sessions
            // again.
            var users = GetAllUserNames(addin)?.ToArray();
            if (users == null || !users.Any())
            {
                yield break;
            }

            foreach (var user in users)
            {
                var addinKey = user + "-" + addin.Name;
                // A null creator makes this lookup-only. A dead entry for the key is still removed
                // and disposed as a side effect.
                var host = GetAddinHost(addin.Name, addinKey, null);
                if (host != null)
                {
                    yield return host;
                }
            }
        }

        public static string GetAddinNameByPid(uint pid)
        {
            // The map values are projected to (name, pid, alive) tuples, so the matching rule
            // lives in ResolveAddinName.
            return ResolveAddinName(AddinHostMap.Values.Select(h => (h.Name, h.ProcessId, h.IsAlive)), pid);
        }

        public static IEnumerable<string> GetAllUserNames(AddinManifest addin)
        {
            // Elevated add-ins run only as SYSTEM, the same name GetUserName returns, so both
            // build the same key.
            if (addin.IsElevatedAddin)
            {
                yield return "SYSTEM";
                yield break;
            }

            if (WTSApi32.WTSEnumerateSessionsEx(WTSApi32.HWTSSERVER.WTS_CURRENT_SERVER_HANDLE, out var sessionInfos))
            {
                foreach (var si in sessionInfos)
                {
                    if (si.pUserName != null)
                    {
                        yield return string.IsNullOrEmpty(si.pDomainName) ? si.pUserName : si.pDomainName + "\\" + si.pUserName;
                    }
                }
            }
        }

        /// <summary>
        /// Get the user name which we need to run addin with. THIS METHOD WILL BLOCK UP TO 30 SECONDS WHEN THE TARGET ADDIN
        /// IS NOT AN ELEVATED ADDIN AND THERE IS NO ACTIVE SESSION AVAILABLE.
        /// </summary>
        /// <param name="addin">the addin to be run</param>
        /// <returns>the user name</returns>
        public static string GetUserName(AddinManifest addin)
        {
            if (addin.IsElevatedAddin)
            {
                return "SYSTEM";
            }

            // Polls once a second for up to about 30 seconds before failing.
            if (!DetectActiveSessionIn30Seconds())
            {
                throw new Exception($"no logged on user found, won't be able to locate addin, last error:{Marshal.GetLastWin32Error()}");
            }

            // The identity is read while impersonating, so the name is the session user's account
            // rather than the service account.
            using (new ImpersonateHelper())
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    return id.Name;
                }
            }
        }

        public static void BlockNewInstances(AddinManifest addin)
        {
            try
            {
                // Reset makes the event non-signalled even if UnblockAddin set it earlier, so
                // CreateNewAddinInstance waits until the next Set.
                UpdatingAddins.GetOrAdd(addin.Name, _ => new ManualResetEvent(false))?.Reset();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        public static void UnblockAddin(AddinManifest addin)
        {
            try
            {
                // Unblocking an add-in that was never blocked does nothing.
                if (UpdatingAddins.TryGetValue(addin.Name, out var lockObject))
                {
                    lockObject?.Set();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first alive host whose pid matches. For example, with (A, 100, dead) and (B,
        /// 100, alive) and pid 100, the result is "B". A null pid never matches, because the lifted
        /// comparison is false.
        /// </summary>
        internal static string ResolveAddinName(IEnumerable<(string name, int? processId, bool alive)> hosts, uint pid)
        {
            foreach (var (name, processId, alive) in hosts)
            {
                if (alive && (long?)processId == pid)
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// The final CanImpersonate call counts a session that appears just as the 30 seconds
        /// expire.
        /// </summary>
        internal static bool DetectActiveSessionIn30Seconds()
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                while (!CanImpersonate() && !cts.IsCancellationRequested)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                return CanImpersonate();
            }
        }

        /// <summary>
        /// Builds and disposes a helper only to probe whether impersonation currently succeeds.
        /// </summary>
        private static bool CanImpersonate()
        {
            using (var helper = new ImpersonateHelper())
            {
                return helper.SuccefullyImpersonated;
            }
        }

        /// <summary>
        /// GetUserName throws when no session shows up in time. That exception is logged here and
        /// turned into null.
        /// </summary>
        private static AddinHost GetRunningHost(AddinManifest addin)
        {
            try
            {
                var user = GetUserName(addin);
                var addinKey = user + "-" + addin.Name;
                return GetAddinHost(addin.Name, addinKey, null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                return null;
            }
        }

        private static AddinHost GetAddinHost(AddinManifest addin)
        {
            try
            {
                var user = GetUserName(addin);
                var addinKey = user + "-" + addin.Name;
                // Passing the creator is what lets this path start a new host.
                return GetAddinHost(addin.Name, addinKey, CreateNewAddinInstance);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                return null;
            }
        }

        // Double-checked locking: shared fast path via ConcurrentDictionary, then a per-addin
        // semaphore (K=1) serializes construction and the AddinHostMap publication.
        private static AddinHost GetAddinHost(string addinName, string addinKey, Func<string, AddinHost> newInstanceCreator)
        {
            // Fast path without the semaphore; a live host is returned straight away.
            var host = GetAliveAddinHost(addinKey);
            if (host != null)
            {
                return host;
            }

            if (newInstanceCreator == null)
            {
                return null;
            }

            var creationLock = CreationLocks.GetOrAdd(addinName, _ => new Semaphore(1, 1));
            creationLock.WaitOne();
            try
            {
                // Checked again under the semaphore, because another caller may have created the
                // host while this one waited.
                host = GetAliveAddinHost(addinKey);
                if (host != null)
                {
                    return host;
                }

                var newHost = CreateNewAddinHostInstance(addinName, newInstanceCreator);
                if (newHost != null)
                {
                    // Takes the same per-key lock as GetAliveAddinHost, so publishing cannot
                    // interleave with its check-and-remove.
                    lock (StringLocker.GetLockObject(addinKey))
                    {
                        AddinHostMap.TryAdd(addinKey, newHost);
                    }
                }

                return newHost;
            }
            finally
            {
                // Released in finally, so a throw between WaitOne and return cannot leave the
                // add-in's creation blocked.
                creationLock.Release();
            }
        }

        /// <summary>
        /// Creator exceptions are logged and become null, which GetAddinHost does not publish.
        /// </summary>
        private static AddinHost CreateNewAddinHostInstance(string addinName, Func<string, AddinHost> newInstanceCreator)
        {
            try
            {
                return newInstanceCreator.Invoke(addinName);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Under the per-key lock, it returns a live host or removes the entry. Dispose of the
        /// removed host runs after the lock is released, and its failures are only logged.
        /// </summary>
        private static AddinHost GetAliveAddinHost(string addinKey)
        {
            AddinHost matched;
            lock (StringLocker.GetLockObject(addinKey))
            {
                if (AddinHostMap.TryGetValue(addinKey, out matched) && matched.IsAlive)
                {
                    return matched;
                }

                // ReSharper disable once MethodSupportsCancellation
                AddinHostMap.TryRemove(addinKey, out matched);
            }

            try
            {
                matched?.Dispose();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return null;
        }

        private static AddinHost CreateNewAddinInstance(string addinName)
        {
            // Waits with no timeout while the add-in is blocked. This runs inside the creation
            // semaphore, so other callers for the same add-in wait as well.
            if (UpdatingAddins.TryGetValue(addinName, out var lockObject) && lockObject != null)
            {
                lockObject.WaitOne();
            }

            // The manifest is read after the wait, so a host created after an unblock uses the
            // manifest current at that moment.
            var addin = SubscriptionManager.GetAddinByName(addinName);
            if (addin != null)
            {
                return new AddinHost(addin);
            }

            return null;
        }
    }
}
