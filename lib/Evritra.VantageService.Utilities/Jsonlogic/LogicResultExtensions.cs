namespace Evritra.VantageService.Utilities.Jsonlogic
{
    public static class LogicResultExtensions
    {
        /// <summary>
        /// JsonLogic truth: false, null, 0, "" and empty arrays are false; everything else is true.
        /// </summary>
        public static bool IsTruthy(this object value)
        {
            return JsonLogic.Net.ObjectExtensions.IsTruthy(value);
        }
    }
}
