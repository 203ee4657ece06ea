// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): the kind of a JSON value.
namespace Windows.Data.Json
{
    public enum JsonValueType
    {
        Null,
        Boolean,
        Number,
        String,
        Array,
        Object,
    }
}
