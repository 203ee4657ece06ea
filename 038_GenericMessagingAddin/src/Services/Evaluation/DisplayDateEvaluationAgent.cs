/*
 * Decides whether a message is inside its display date window by comparing the local clock with
 * two date strings in a fixed month/day/year form. Evaluate first sorts out missing inputs: both
 * missing passes, one missing fails. It then parses both strings and tests whether now falls in
 * the window. The result pairs the pass/fail outcome with a nested reason code and optional text
 * that the merged evaluator forwards.
 */
using System;
using Evritra.VantageService.Utilities;

namespace GenericMessagingAddin.Services.Evaluation
{
    public static class DisplayDateEvaluationAgent
    {
        public static DisplayDateResult Evaluate(string displayStartDate, string displayEndDate)
        {
            // Only null or "" count as missing here. A string of spaces is not empty, so it goes
            // on to parsing, which throws, and the catch turns that into a failure.
            if (string.IsNullOrEmpty(displayStartDate) && string.IsNullOrEmpty(displayEndDate))
            {
                LogUtil.Logger.Info("Both displayStartDate and displayEndDate are null/empty");
                return new DisplayDateResult(EvaluationResult.Pass, ReasonType.DisplayDateNotSpecified);
            }
            if (string.IsNullOrEmpty(displayStartDate))
            {
                LogUtil.Logger.Warn("displayStartDate is null/empty");
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.InvalidDisplayStartDate, "displayStartDate is null/empty");
            }
            if (string.IsNullOrEmpty(displayEndDate))
            {
                LogUtil.Logger.Warn("displayEndDate is null/empty");
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.InvalidDisplayEndDate, "displayEndDate is null/empty");
            }
            try
            {
                var now = DateTime.Now;
                // ParseExact throws FormatException when the text does not match "MM/dd/yyyy". The
                // catch below then returns Fail with reason Unknown, not InvalidDisplayStartDate,
                // which is only used for an empty start.
                DateTime parsedStartDate = DateTime.ParseExact(displayStartDate, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                DateTime parsedEndDate = DateTime.ParseExact(displayEndDate, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // Both parsed dates fall at midnight, so the window runs up to the midnight that
                // ends the end date. With start and end both "03/05/2024", that whole day
                // passes.
                if (now >= parsedStartDate && now < parsedEndDate.AddDays(1))
                {
                    return new DisplayDateResult(EvaluationResult.Pass, ReasonType.TimeInDisplayRange);
                }
                LogUtil.Logger.Info($"Current time is not in display date range. displayStartDate: {displayStartDate}, displayEndDate: {displayEndDate}");
                // The failure text includes the current local time, so a log reader can see which
                // side of the window the clock was on.
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.TimeNotInDisplayRange, $"Current time is not in display date range.current time:{now} displayStartDate: {displayStartDate}, displayEndDate: {displayEndDate}");
            }               
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while Evaluate DisplayDate. ErrMsg: {ex.Message}");
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.Unknown);
            }
        }
        public enum ReasonType
        {
            Unknown = 0,
            DisplayDateNotSpecified = 1,
            InvalidDisplayStartDate = 2,
            InvalidDisplayEndDate = 3,
            TimeInDisplayRange = 4,
            TimeNotInDisplayRange = 5
        }
        /// <summary>
        /// This is a struct, so default(DisplayDateResult) exists and carries a null ExtraInfo
        /// instead of the "" that the constructor default gives.
        /// </summary>
        public struct DisplayDateResult
        {
            public DisplayDateResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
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
