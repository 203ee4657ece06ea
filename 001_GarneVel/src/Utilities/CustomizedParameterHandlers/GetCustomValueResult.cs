namespace GarneVel.Utilities.CustomizedParameterHandlers
{
    /// <summary>A status code alone, the JSON reply when a value could not be read (for example -1).</summary>
    public class GetCustomValueResult<TCode>
    {
        public GetCustomValueResult(TCode code)
        {
            Code = code;
        }

        public TCode Code { get; }
    }
}
