/*
 * Checks whether a message's id appears in a list of revoked items and returns either a pass or a
 * failure marked as revoked.
 */
using System;
using System.Linq;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Evaluation
{
    public static class RevokedAgent
    {
        public static RevokedResult Evaluate(Guid messageId, Item[] revokedItemList)
        {
            // A null or empty list passes with reason Unknown.
            if (revokedItemList == null || !revokedItemList.Any())
            {
                return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
            }

            foreach (var revokedItem in revokedItemList)
            {
                // The Guid's default string form is hyphenated, and the comparison ignores case,
                // so an uppercase ItemId still matches. The first match ends the search.
                if (revokedItem.ItemId.Equals(messageId.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new RevokedResult(EvaluationResult.Fail, ReasonType.Revoked);
                }
            }

            return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
        }

        public enum ReasonType
        {
            Unknown,
            Revoked,
        }

        /// <summary>
        /// Immutable pairing of outcome and reason.
        /// </summary>
        public class RevokedResult
        {
            public RevokedResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }
            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }
        }
    }
}
