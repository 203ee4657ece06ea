namespace ValdeRel.Models
{
    /// <summary>
    /// A custom event's arguments that name the listener method to call and carry its data.
    /// </summary>
    public class ServiceRequestEnvelope<TMethod, TData>
    {
        public ServiceRequestEnvelope(TMethod method, TData data)
        {
            Method = method;
            Data = data;
        }

        public TMethod Method { get; set; }

        public TData Data { get; set; }
    }
}
