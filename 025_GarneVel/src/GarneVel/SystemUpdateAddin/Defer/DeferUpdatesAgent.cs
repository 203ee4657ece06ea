using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin.Defer
{
    /// <summary>
    /// Deferral of updates under group policy (DeferUpdateEnabled, its Limit and Time): how many deferrals are left
    /// (DeferCounter in the addin's data folder, from the limit down), and the defer task that runs the update later.
    /// </summary>
    public class DeferUpdatesAgent
    {
        private readonly IADPolicyAgentWrapper _policy;

        public DeferUpdatesAgent(IADPolicyAgentWrapper policy)
        {
            _policy = policy;
        }

        /// <summary>The agent last made by Create.</summary>
        public static DeferUpdatesAgent Instance { get; private set; }

        public static DeferUpdatesAgent Create(IEnvironmentUtilitiesWrapper environmentUtilitiesWrapper)
        {
            return Instance = new DeferUpdatesAgent(new ADPolicyAgentWrapper(new RegistryHelper()));
        }

        private static string CounterPath => Path.Combine(EnvironmentManager.GetAppDataFolder(), "DeferCounter");

        public bool? DeferUpdateEnabled => _policy.DeferUpdateEnabled;

        /// <summary>Minutes to the deferred run.</summary>
        public uint? DeferTime => _policy.DeferTime;

        public uint? DeferLimit => _policy.DeferLimit;

        /// <summary>Deferrals left: the limit until one is taken, never above the limit; null without a limit.</summary>
        public uint? GetDeferCounter()
        {
            if (DeferLimit == null)
            {
                return null;
            }

            return File.Exists(CounterPath) && uint.TryParse(File.ReadAllText(CounterPath).Trim(), out var left)
                ? Math.Min(left, DeferLimit.Value)
                : DeferLimit.Value;
        }

        public int? GetDeferAttempt() => (int?)GetDeferCounter();

        /// <summary>
        /// When an update can't be deferred any more and installs now: deferral is not enabled by policy, no deferral
        /// is left, or the package's deadline is near (restriction is_deadline_soon).
        /// </summary>
        public IEnumerable<Func<Tvsu.Beans.Update, bool>> ForceInstallQueryActions => new Func<Tvsu.Beans.Update, bool>[]
        {
            update => DeferUpdateEnabled != true,
            update => GetDeferCounter() == 0,
            update => update?.Package?.Restriction?.Contains("is_deadline_soon") == true,
        };

        public void DecrementDeferCounter()
        {
            var left = GetDeferCounter();
            if (left > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CounterPath));
                File.WriteAllText(CounterPath, (left.Value - 1).ToString());
            }
        }

        /// <summary>A deferral was taken and not yet cleared by an install.</summary>
        public bool SupportDeferUpdate() => File.Exists(CounterPath);

        /// <summary>The defer task, at <paramref name="time"/> (sortable local time).</summary>
        public void CreateTaskScheduler(string time)
        {
            ConfigScheduleTaskSubscription.Execute(new[] { "CREATEDEFER", time });
        }

        /// <summary>Back to the full number of deferrals.</summary>
        public void ClearDeferSettings()
        {
            File.Delete(CounterPath);
        }

        /// <summary>After the updates ran: the deferrals are reset and the defer task dropped.</summary>
        public void Clear()
        {
            ClearDeferSettings();
            ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
        }

        /// <summary>A new run replaces a deferral that policy no longer allows.</summary>
        public void HandlingCachedDeferRequests()
        {
            if (DeferUpdateEnabled != true && SupportDeferUpdate())
            {
                Clear();
                DeferralContext.Instance().Clear();
            }
        }
    }
}
