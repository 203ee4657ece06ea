// Stand-in for System.Data.SQLite's SQLiteCommand: a Mono.Data.Sqlite command on the stand-in connection.
using System.Data.Common;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteCommand : IDisposable
    {
        private SQLiteTransaction _transaction;

        public SQLiteCommand(SQLiteConnection connection) : this(null, connection)
        {
        }

        public SQLiteCommand(string commandText, SQLiteConnection connection)
        {
            Inner = new SqliteCommand(commandText, connection.Inner);
        }

        internal SqliteCommand Inner { get; }

        public string CommandText
        {
            get => Inner.CommandText;
            set => Inner.CommandText = value;
        }

        public SQLiteTransaction Transaction
        {
            get => _transaction;
            set
            {
                _transaction = value;
                Inner.Transaction = (SqliteTransaction)value?.Inner;
            }
        }

        public Task<int> ExecuteNonQueryAsync()
        {
            return Inner.ExecuteNonQueryAsync();
        }

        public Task<DbDataReader> ExecuteReaderAsync()
        {
            return Inner.ExecuteReaderAsync();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }
}
