// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON value of any kind.
namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        string GetString();
    }
}
