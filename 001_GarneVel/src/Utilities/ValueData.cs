namespace GarneVel.Utilities
{
    /// <summary>One value as the JSON data of an event dispatched to the web UI ({"Value": ...}).</summary>
    public class ValueData<T>
    {
        public ValueData(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
