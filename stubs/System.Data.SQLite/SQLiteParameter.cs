// Stand-in for System.Data.SQLite's SQLiteParameter: a name and a value, bound by SQLiteParameterCollection to
// Mono.Data.Sqlite's command.
namespace System.Data.SQLite
{
    public class SQLiteParameter
    {
        public SQLiteParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }
}
