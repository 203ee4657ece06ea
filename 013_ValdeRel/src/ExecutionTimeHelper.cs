/*
 * Times a delegate with a Stopwatch and logs the elapsed whole milliseconds under the given name.
 * One overload takes an action and the other returns the function's result. If the delegate
 * throws, the exception propagates and nothing is logged.
 */
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace ValdeRel
{
    internal static class ExecutionTimeHelper
    {
        public static void MeasureExecutionTime(Action action, string methodName)
        {
            var stopwatch = Stopwatch.StartNew();
            action();
            stopwatch.Stop();
            LogUtil.Logger.Info($"{methodName} executed in {stopwatch.ElapsedMilliseconds} milliseconds.");
        }
        public static T MeasureExecutionTime<T>(Func<T> function, string methodName)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = function();
            stopwatch.Stop();
            LogUtil.Logger.Info($"{methodName} executed in {stopwatch.ElapsedMilliseconds} milliseconds.");
            return result;
        }
    }
}
