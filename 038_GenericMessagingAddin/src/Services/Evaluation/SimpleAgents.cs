using System;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Windows.Management.Deployment;

namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>A message marked RequestRequired shows only when an app asked for it, not from the background run.</summary>
    public static class RequestRequiredAgent
    {
        public enum ReasonType
        {
            Unknown,
            NotRequested,
        }

        public static CheckResult<ReasonType> Evaluate(string requestRequired, bool isRequested)
        {
            return "true".Equals(requestRequired, StringComparison.OrdinalIgnoreCase) && !isRequested
                ? new CheckResult<ReasonType>(EvaluationResult.Fail, ReasonType.NotRequested)
                : new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown);
        }
    }

    /// <summary>A message for an app shows only where that app (its package family) is installed.</summary>
    public static class AssociatedAppEvaluationAgent
    {
        public enum ReasonType
        {
            Unknown,
            AppNotInstalled,
        }

        public static CheckResult<ReasonType> Evaluate(Message message)
        {
            if (string.IsNullOrEmpty(message.Association) || new PackageManager().FindPackagesForUser(string.Empty, message.Association).Any())
            {
                return new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown);
            }

            return new CheckResult<ReasonType>(EvaluationResult.Fail, ReasonType.AppNotInstalled, message.Association);
        }
    }

    /// <summary>The message's rules (a JSON logic expression over the machine information); no rules pass.</summary>
    public static class RulesEvaluationAgent
    {
        public enum ReasonType
        {
            Unknown,
            RulesNotMet,
            InvalidRules,
        }

        public static CheckResult<ReasonType> Evaluate(Message message, MachineInformation machineInformation, IMessageTransactionAgent transactionAgent)
        {
            if (string.IsNullOrWhiteSpace(message.Rules))
            {
                return new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown);
            }

            try
            {
                return new LogicProcessor().Evaluate(JToken.Parse(message.Rules), JObject.FromObject(machineInformation)).IsTruthy()
                    ? new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown)
                    : new CheckResult<ReasonType>(EvaluationResult.Fail, ReasonType.RulesNotMet, message.Rules);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Rules of message {message.Id}: {ex.Message}");
                return new CheckResult<ReasonType>(EvaluationResult.Fail, ReasonType.InvalidRules, ex.Message);
            }
        }
    }

    /// <summary>
    /// The quiet period after the first run (OOBE): for the apps the setting OobeQuietPeriodApps names, while the
    /// limit is on (HKCU, per app; on unless set off), their messages do not show for OobeQuietPeriodDays (7) days
    /// after the first of them was evaluated (FirstRun, HKCU).
    /// </summary>
    public class OOBEQuietPeriodAgent
    {
        public enum ReasonType
        {
            Unknown,
            InQuietPeriod,
        }

        private const string Key = @"Software\Evritra\GenericMessagingAddin\OobeQuietPeriod";
        private static readonly Lazy<OOBEQuietPeriodAgent> Instance = new Lazy<OOBEQuietPeriodAgent>(() => new OOBEQuietPeriodAgent());

        public static OOBEQuietPeriodAgent GetInstance() => Instance.Value;

        public bool IsSupported(string appId)
        {
            var apps = (AddinData.GetSetting("OobeQuietPeriodApps") ?? string.Empty).Split(',').Select(a => a.Trim());
            return !string.IsNullOrEmpty(appId) && apps.Contains(appId, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsOobeQuietPeriodToastLimitStateEnabled(string appId)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Key))
            {
                return !(key?.GetValue(appId) is int value) || value != 0;
            }
        }

        /// <summary>False for an app the quiet period does not apply to.</summary>
        public bool SetOobeQuietPeriodToastLimitState(string appId, bool enabled)
        {
            if (!IsSupported(appId))
            {
                return false;
            }

            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue(appId, enabled ? 1 : 0, RegistryValueKind.DWord);
            }

            return true;
        }

        public CheckResult<ReasonType> Evaluate(Message message)
        {
            if (!IsSupported(message.Association) || !IsOobeQuietPeriodToastLimitStateEnabled(message.Association))
            {
                return new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown);
            }

            var days = int.TryParse(AddinData.GetSetting("OobeQuietPeriodDays"), out var d) ? d : 7;
            return DateTime.Now < FirstRun().AddDays(days)
                ? new CheckResult<ReasonType>(EvaluationResult.Fail, ReasonType.InQuietPeriod)
                : new CheckResult<ReasonType>(EvaluationResult.Pass, ReasonType.Unknown);
        }

        private static DateTime FirstRun()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (!(key.GetValue("FirstRun") is string text) || !DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var firstRun))
                {
                    firstRun = DateTime.Now;
                    key.SetValue("FirstRun", firstRun.ToString("o"));
                }

                return firstRun;
            }
        }
    }
}
