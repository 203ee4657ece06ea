using System;

namespace GenericMessagingAddin.Services.Evaluation
{
    public enum EvaluationResult
    {
        Unknown,
        Pass,
        Fail,
    }

    /// <summary>The check that decided a merged evaluation.</summary>
    public enum ReasonType
    {
        Pass,
        Error,
        MissingData,
        RequestRequired,
        IncompatibleFormatVersion,
        Revoked,
        OOBEQuietPeriod,
        AssociatedApp,
        DisplayDate,
        Rules,
        Category,
        AudienceTest,
    }

    /// <summary>The checks MergedEvaluationAgent runs (flags); BaiYing is every check but category throttling.</summary>
    [Flags]
    public enum EvaluteActionType
    {
        RequestRequired = 1,
        FormatVersion = 2,
        Revoked = 4,
        OOBEQuietPeriod = 8,
        AssociatedAppEvaluation = 16,
        DisplayDateEvaluation = 32,
        RulesEvaluation = 64,
        CategoryEvaluation = 128,
        AudienceTest = 256,
        All = 511,
        BaiYing = All & ~CategoryEvaluation,
    }

    public interface IMessageEvaluationAgent
    {
        System.Threading.Tasks.Task<MergedEvalResult> EvaluateMessageAsync(Model.Message message, bool isRequestRequired, EvaluteActionType actionType = EvaluteActionType.All);
    }

    /// <summary>Result of one simple check: the overall result and the check's own reason.</summary>
    public class CheckResult<TReason>
    {
        public CheckResult(EvaluationResult result, TReason reason, string extraInfo = "")
        {
            OverallResult = result;
            Reason = reason;
            ExtraInfo = extraInfo;
        }

        public EvaluationResult OverallResult { get; }
        public TReason Reason { get; }
        public string ExtraInfo { get; }
    }
}
