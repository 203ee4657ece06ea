// Stand-in for System.Data.SQLite's SQLiteDataAdapter: fills a table through Mono.Data.Sqlite's adapter.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteDataAdapter : IDisposable
    {
        private readonly SqliteDataAdapter _adapter;

        public SQLiteDataAdapter(SQLiteCommand command)
        {
            _adapter = new SqliteDataAdapter(command.Command);
        }

        public int Fill(DataTable dataTable)
        {
            return _adapter.Fill(dataTable);
        }

        public void Dispose()
        {
            _adapter.Dispose();
        }
    }
}
