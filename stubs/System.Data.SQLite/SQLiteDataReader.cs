// Stand-in for System.Data.SQLite's SQLiteDataReader: reads the rows of Mono.Data.Sqlite's reader.
using System.Data.Common;

namespace System.Data.SQLite
{
    public class SQLiteDataReader : IDisposable
    {
        private readonly DbDataReader _reader;

        internal SQLiteDataReader(DbDataReader reader)
        {
            _reader = reader;
        }

        public object this[string name] => _reader[name];

        public bool Read() => _reader.Read();

        public string GetString(int ordinal) => _reader.GetString(ordinal);

        public int GetInt32(int ordinal) => _reader.GetInt32(ordinal);

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
