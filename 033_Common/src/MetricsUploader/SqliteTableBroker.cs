using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using Common.Model;
using Common.Model.Sql;
using Evritra.VantageService.Utilities.LogUtil;

namespace Common.MetricsUploader
{
    /// <summary>
    /// One event table of the SQLite database. Queued events are written together on a pool thread; an immediate
    /// event already delivered when it was stored is kept as delivered and is not uploaded again.
    /// </summary>
    public class SqliteTableBroker : ISqliteTableBroker
    {
        private const string Columns = "UserId, UserLId, AppKey, AppName, AppVersion, EventName, EventDate, EventData, FailCount, CreateTime, Extension";

        private readonly string _connectionString;
        private readonly string _table;
        private readonly object _writeLock = new object();
        private readonly List<Tuple<List<LogEventRequestEx>, ManualResetEvent>> _queue = new List<Tuple<List<LogEventRequestEx>, ManualResetEvent>>();

        public SqliteTableBroker(string dbPath, string table)
        {
            _connectionString = "Data Source=" + dbPath;
            _table = table;
            Execute($"CREATE TABLE IF NOT EXISTS {_table} (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId TEXT, UserLId TEXT, AppKey TEXT, " +
                "AppName TEXT, AppVersion TEXT, EventName TEXT, EventDate TEXT, EventData TEXT, FailCount INTEGER, CreateTime TEXT, " +
                "Extension TEXT, Delivered INTEGER)");
        }

        public void PersistToDbImmediately(List<LogEventRequestEx> events)
        {
            lock (_writeLock)
            {
                using (var connection = Open())
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var logEvent in events)
                    {
                        // A record as the telemetry responder makes one: not failed yet, created now (UTC).
                        Run(connection, transaction, $"INSERT INTO {_table} ({Columns}, Delivered) VALUES (@UserId, @UserLId, @AppKey, @AppName, " +
                            "@AppVersion, @EventName, @EventDate, @EventData, @FailCount, @CreateTime, @Extension, @Delivered)",
                            ("@UserId", logEvent.SID), ("@UserLId", logEvent.UserLid), ("@AppKey", logEvent.AppKey), ("@AppName", logEvent.AppName),
                            ("@AppVersion", logEvent.AppVersion), ("@EventName", logEvent.EventName), ("@EventDate", logEvent.EventDate),
                            ("@EventData", logEvent.EData), ("@FailCount", 0),
                            ("@CreateTime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                            ("@Extension", Common.Utils.Helper.PickExtension(logEvent)), ("@Delivered", logEvent.PrePost && logEvent.PrePostSuccess ? 1 : 0));
                    }

                    transaction.Commit();
                }
            }
        }

        public Tuple<bool, ManualResetEvent> AddEventToQueue(LogEventRequestEx logEvent)
        {
            return AddEventToQueue(new List<LogEventRequestEx> { logEvent });
        }

        public Tuple<bool, ManualResetEvent> AddEventToQueue(List<LogEventRequestEx> events)
        {
            var written = new ManualResetEvent(false);
            lock (_queue)
            {
                _queue.Add(Tuple.Create(events, written));
            }

            ThreadPool.QueueUserWorkItem(_ => WriteQueue());
            return Tuple.Create(true, written);
        }

        public List<MetricDataRecord> Read(int count)
        {
            var records = new List<MetricDataRecord>();
            using (var connection = Open())
            using (var command = Command(connection, null, $"SELECT Id, {Columns} FROM {_table} WHERE Delivered = 0 ORDER BY Id LIMIT @Count", ("@Count", count)))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    records.Add(new MetricDataRecord
                    {
                        Id = reader.GetInt64(0),
                        UserId = Text(reader, 1),
                        UserLId = Text(reader, 2),
                        AppKey = Text(reader, 3),
                        AppName = Text(reader, 4),
                        AppVersion = Text(reader, 5),
                        EventName = Text(reader, 6),
                        EventDate = Text(reader, 7),
                        EventData = Text(reader, 8),
                        FailCount = reader.GetInt32(9),
                        CreateTime = Text(reader, 10),
                        Extension = Text(reader, 11),
                    });
                }
            }

            return records;
        }

        public void Delete(IEnumerable<MetricDataRecord> records)
        {
            ForEach(records, $"DELETE FROM {_table} WHERE Id = @Id");
        }

        public void IncreaseFailCount(IEnumerable<MetricDataRecord> records)
        {
            ForEach(records, $"UPDATE {_table} SET FailCount = FailCount + 1 WHERE Id = @Id");
        }

        public void Purge(DateTime storedBefore)
        {
            Execute($"DELETE FROM {_table} WHERE Delivered = 1 OR CreateTime < @StoredBefore",
                ("@StoredBefore", storedBefore.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        }

        private void WriteQueue()
        {
            lock (_writeLock)
            {
                List<Tuple<List<LogEventRequestEx>, ManualResetEvent>> batch;
                lock (_queue)
                {
                    batch = _queue.ToList();
                    _queue.Clear();
                }

                try
                {
                    PersistToDbImmediately(batch.SelectMany(item => item.Item1).ToList());
                }
                catch (Exception e)
                {
                    Logger.Error($"failed to store {batch.Count} queued requests in {_table}: {e.Message}");
                }

                batch.ForEach(item => item.Item2.Set());
            }
        }

        private void ForEach(IEnumerable<MetricDataRecord> records, string sql)
        {
            lock (_writeLock)
            {
                using (var connection = Open())
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var record in records)
                    {
                        Run(connection, transaction, sql, ("@Id", record.Id));
                    }

                    transaction.Commit();
                }
            }
        }

        private void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            lock (_writeLock)
            {
                using (var connection = Open())
                {
                    Run(connection, null, sql, parameters);
                }
            }
        }

        private SQLiteConnection Open()
        {
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private static void Run(SQLiteConnection connection, DbTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = Command(connection, transaction, sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        private static DbCommand Command(SQLiteConnection connection, DbTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        private static string Text(DbDataReader reader, int column)
        {
            return reader.IsDBNull(column) ? null : reader.GetString(column);
        }
    }
}
