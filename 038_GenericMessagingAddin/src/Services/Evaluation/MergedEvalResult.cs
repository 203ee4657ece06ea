/*
 * Holds the outcome that the merged evaluator returns for one message: the overall result, the
 * category of check that decided it, that check's own reason name, and any extra text.
 */
namespace GenericMessagingAddin.Services.Evaluation
{
    public class MergedEvalResult
    {
        public MergedEvalResult(EvaluationResult overall, ReasonType reason, string reasonDescription = "", string extraInfo = "")
        {
            OverallResult = overall;
            Reason = reason;
            ReasonDescription = reasonDescription;
            ExtraInfo = extraInfo;
        }
        public EvaluationResult OverallResult { get; }
        public ReasonType Reason { get; }
        public string ReasonDescription { get; }
        public string ExtraInfo { get; }

        /// <summary>
        /// Empty strings print as nothing after their labels, so a pass reads "ReasonDescription: ,
        /// ExtraInfo: ".
        /// </summary>
        public override string ToString()
        {
            return "OverallResult: " + OverallResult.ToString() + ", Reason: " + Reason.ToString() + ", ReasonDescription: " + ReasonDescription + ", ExtraInfo: " + ExtraInfo;
        }
    }
}
