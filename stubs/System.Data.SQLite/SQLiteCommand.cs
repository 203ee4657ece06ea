// Stand-in for System.Data.SQLite's SQLiteCommand: a Mono.Data.Sqlite command on the connection; its errors come out
// as SQLiteException.
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteCommand : IDisposable
    {
        internal readonly SqliteCommand Command;

        private SQLiteTransaction _transaction;

        public SQLiteCommand(SQLiteConnection connection) : this(null, connection)
        {
        }

        public SQLiteCommand(string commandText, SQLiteConnection connection)
        {
            Command = (SqliteCommand)connection.CreateCommand();
            Command.CommandText = commandText;
            Parameters = new SQLiteParameterCollection(Command);
        }

        public SQLiteParameterCollection Parameters { get; }

        public string CommandText
        {
            get => Command.CommandText;
            set => Command.CommandText = value;
        }

        public SQLiteTransaction Transaction
        {
            get => _transaction;
            set
            {
                _transaction = value;
                Command.Transaction = (SqliteTransaction)value?.Inner;
            }
        }

        public Task<int> ExecuteNonQueryAsync()
        {
            return Command.ExecuteNonQueryAsync();
        }

        public Task<DbDataReader> ExecuteReaderAsync()
        {
            return Command.ExecuteReaderAsync();
        }

        public int ExecuteNonQuery()
        {
            return Run(() => Command.ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return Run(() => Command.ExecuteScalar());
        }

        public SQLiteDataReader ExecuteReader()
        {
            return Run(() => new SQLiteDataReader(Command.ExecuteReader()));
        }

        public void Dispose()
        {
            Command.Dispose();
        }

        private static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SQLiteException(e.Message, e);
            }
        }
    }
}
