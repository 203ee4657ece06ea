// Stand-in for System.Data.SQLite's SQLiteParameterCollection: binds each parameter on Mono.Data.Sqlite's command.
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteParameterCollection
    {
        private readonly SqliteCommand _command;

        internal SQLiteParameterCollection(SqliteCommand command)
        {
            _command = command;
        }

        public void AddWithValue(string parameterName, object value)
        {
            _command.Parameters.AddWithValue(parameterName, value);
        }

        public void AddRange(SQLiteParameter[] values)
        {
            foreach (var p in values)
            {
                _command.Parameters.AddWithValue(p.ParameterName, p.Value);
            }
        }
    }
}
