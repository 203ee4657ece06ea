namespace GarneVel.Utilities.CustomizedParameterHandlers
{
    /// <summary>A status code and two values, as a JSON reply to the web UI (for example 0, AC and DC screen timeouts).</summary>
    public class CustomizedParameterPairs<TCode, TValue1, TValue2>
    {
        public CustomizedParameterPairs(TCode code, TValue1 value1, TValue2 value2)
        {
            Code = code;
            Value1 = value1;
            Value2 = value2;
        }

        public TCode Code { get; }
        public TValue1 Value1 { get; }
        public TValue2 Value2 { get; }
    }
}
