/*
 * Checks whether a message's format version string is no newer than the highest supported version,
 * 1.2.1, using System.Version ordering. Missing or unparsable input fails as FormatVersionMissing,
 * a newer version fails as Incompatible, and any other version passes.
 */
using System;
using Evritra.VantageService.Utilities;

namespace GenericMessagingAddin.Services.Evaluation
{
    public static class FormatVersionAgent
    {
        public static FormatVersionResult Evaluate(string formatVersion)
        {
            if (!Version.TryParse("1.2.1", out var supportedVersion))
                return new FormatVersionResult(EvaluationResult.Fail, ReasonType.Incompatible, "Invalid supported format version: 1.2.1");
            if (!Version.TryParse(formatVersion, out var messageFormatVersion))
                return new FormatVersionResult(EvaluationResult.Fail, ReasonType.FormatVersionMissing);
            // Version compares major, minor, build and revision in that order. "1.3" is greater
            // than 1.2.1 and fails, while "1.2" and "1.0.5" are lower and pass.
            if (messageFormatVersion > supportedVersion)
                return new FormatVersionResult(EvaluationResult.Fail, ReasonType.Incompatible, $"message format: {messageFormatVersion.ToString()}, support format: {supportedVersion.ToString()}");
            // Success carries reason Unknown because the enum has no member for a pass.
            return new FormatVersionResult(EvaluationResult.Pass, ReasonType.Unknown);
        }
        public enum ReasonType
        {
            Unknown = 0,
            Incompatible = 1,
            FormatVersionMissing = 2,
        }

        public class FormatVersionResult
        {
            public FormatVersionResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
            {
                OverallResult = result;
                Reason = reason;
                ExtraInfo = extraInfo;
            }

            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }

            public string ExtraInfo { get; }
        }
    }
}
