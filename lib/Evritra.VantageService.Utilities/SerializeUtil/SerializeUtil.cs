namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// What callers reach as <c>SerializeUtil.X</c> (the build aliases the name to this class):
    /// JSON of any object, and <see cref="Serialization{T}"/> under the same qualified name.
    /// </summary>
    public static class SerializeUtil
    {
        public abstract class Serialization<T> : global::Evritra.VantageService.Utilities.SerializeUtil.Serialization<T>
        {
        }

        public static string ToJson(object value)
        {
            return value.ToJson();
        }

        public static string ToJson<T>(T value)
        {
            return value.ToJson();
        }

        public static string ToIntentedJson(object value)
        {
            return value.ToIntentedJson();
        }
    }
}
