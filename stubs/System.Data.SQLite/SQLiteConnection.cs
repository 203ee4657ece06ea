// Stand-in for System.Data.SQLite's SQLiteConnection: the connection is Mono's own Mono.Data.Sqlite one
// (over the system libsqlite3); commands and transactions are its ADO.NET classes.
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SQLiteConnection(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
        }

        public static void CreateFile(string databaseFileName)
        {
            IO.File.Create(databaseFileName).Dispose();
        }

        public void Open()
        {
            _connection.Open();
        }

        public Task OpenAsync()
        {
            return _connection.OpenAsync();
        }

        public void Close()
        {
            _connection.Close();
        }

        public DbCommand CreateCommand()
        {
            return _connection.CreateCommand();
        }

        public DbTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
