/*
 * Stores notice policies in a SQLite table keyed by (Category, Name), reached through one lazily
 * created shared instance. Creating that instance resolves the database path and, before any query
 * runs, creates the folder, file and table if they are missing. Every public method opens its own
 * connection, runs one parameterised statement, and disposes everything before returning, so no
 * connection is kept between calls. Add inserts or overwrites a policy, Update changes only the
 * level of an existing row, and Get and GetAll map rows back into NoticePolicy objects.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using VelleDex.ContractHandlers;

namespace VelleDex.Database
{
    public class NoticePolicyRepository
    {
        private static readonly object _lockObject = new object();
        /// <summary>
        /// volatile makes the double-checked read in GetInstance see a fully constructed instance.
        /// </summary>
        private static volatile NoticePolicyRepository _instance;
        private readonly string _dbPath;

        private NoticePolicyRepository()
        {
            _dbPath = VelleDex.Config.CommonConfig.DetermineNoticePolicyDatabasePath();
            EnsureTable();
        }

        /// <summary>
        /// The outer check avoids locking once the instance exists; the inner check under the lock
        /// stops two racing threads from each constructing a repository.
        /// </summary>
        public static NoticePolicyRepository GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                        _instance = new NoticePolicyRepository();
                }
            }
            return _instance;
        }

        private SQLiteConnection GetConnection()
        {
            // A new connection is returned on each call, and the caller owns and disposes it.
            return new SQLiteConnection($"Data Source={_dbPath};Version=3;");
        }

        private void EnsureTable()
        {
            // Creates the parent directory and an empty database file only when the file is
            // absent, so existing data is never replaced.
            if (!File.Exists(_dbPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_dbPath));
                SQLiteConnection.CreateFile(_dbPath);
            }

            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"CREATE TABLE IF NOT EXISTS NoticePolicy (
                                Category TEXT NOT NULL,
                                Name TEXT NOT NULL,
                                NotifyLevel INTEGER NOT NULL,
                                PRIMARY KEY (Category, Name)
                            );";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// INSERT OR REPLACE makes this an upsert on (Category, Name): adding ("Drivers", "x", 2)
        /// and then ("Drivers", "x", 3) leaves one row with level 3.
        /// </summary>
        public void Add(NoticePolicy policy)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"INSERT OR REPLACE INTO NoticePolicy (Category, Name, NotifyLevel) VALUES (@Category, @Name, @NotifyLevel);";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Category", policy.Category);
                    cmd.Parameters.AddWithValue("@Name", policy.Name);
                    cmd.Parameters.AddWithValue("@NotifyLevel", policy.NotifyLevel);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Changes only NotifyLevel. If no row matches, nothing is inserted and no error is raised.
        /// </summary>
        public void Update(NoticePolicy policy)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"UPDATE NoticePolicy SET NotifyLevel = @NotifyLevel WHERE Category = @Category AND Name = @Name;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Category", policy.Category);
                    cmd.Parameters.AddWithValue("@Name", policy.Name);
                    cmd.Parameters.AddWithValue("@NotifyLevel", policy.NotifyLevel);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deleting a missing pair affects zero rows and does not throw.
        /// </summary>
        public void Delete(string category, string name)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"DELETE FROM NoticePolicy WHERE Category = @Category AND Name = @Name;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Category", category);
                    cmd.Parameters.AddWithValue("@Name", name);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Because the key is composite, at most one row matches; the method returns null when
        /// there is none.
        /// </summary>
        public NoticePolicy Get(string category, string name)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"SELECT Category, Name, NotifyLevel FROM NoticePolicy WHERE Category = @Category AND Name = @Name;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Category", category);
                    cmd.Parameters.AddWithValue("@Name", name);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new NoticePolicy
                            {
                                Category = reader.GetString(0),
                                Name = reader.GetString(1),
                                NotifyLevel = reader.GetInt32(2)
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list for an empty table. With no ORDER BY, the row order is whatever
        /// SQLite yields.
        /// </summary>
        public List<NoticePolicy> GetAll()
        {
            var resultList = new List<NoticePolicy>();
            using (var conn = GetConnection())
            {
                conn.Open();
                string sql = @"SELECT Category, Name, NotifyLevel FROM NoticePolicy;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            resultList.Add(new NoticePolicy
                            {
                                Category = reader.GetString(0),
                                Name = reader.GetString(1),
                                NotifyLevel = reader.GetInt32(2)
                            });
                        }
                    }
                }
            }
            return resultList;
        }
    }
}
