// Stand-in for System.Data.SQLite's SQLiteDataAdapter: Mono.Data.Sqlite's adapter over the stand-in command.
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteDataAdapter
    {
        private readonly SqliteDataAdapter _adapter;

        public SQLiteDataAdapter(SQLiteCommand command)
        {
            _adapter = new SqliteDataAdapter(command.Inner);
        }

        public int Fill(DataTable dataTable)
        {
            return _adapter.Fill(dataTable);
        }
    }
}
