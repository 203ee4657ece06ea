// Stand-in for System.Data.SQLite's SQLiteCommand: a Mono.Data.Sqlite command on the connection.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteCommand : IDisposable
    {
        internal readonly SqliteCommand Command;

        public SQLiteCommand(string commandText, SQLiteConnection connection)
        {
            Command = (SqliteCommand)connection.CreateCommand();
            Command.CommandText = commandText;
            Parameters = new SQLiteParameterCollection(Command);
        }

        public SQLiteParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Command.ExecuteScalar();
        }

        public void Dispose()
        {
            Command.Dispose();
        }
    }
}
