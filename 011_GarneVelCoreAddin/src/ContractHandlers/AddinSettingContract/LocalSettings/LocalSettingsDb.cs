using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract;

namespace GarneVel.CoreAddin.AddinSettingContract.LocalSettings
{
    /// <summary>
    /// The local settings store (SQLite): one row per component, user name and key. Setup(null) opens
    /// &lt;ConfigurationRoot&gt;\VantageCoreAddin\LocalSettings.db and creates its table.
    /// </summary>
    public static class LocalSettingsDb
    {
        private static readonly object Sync = new object();
        private static string _connectionString;

        public static void Setup(string dbPath)
        {
            try
            {
                dbPath ??= Path.Combine(VantageConfigUtil.ConfigurationRoot, "VantageCoreAddin", "LocalSettings.db");
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
                _connectionString = "Data Source=" + dbPath;
                Execute("CREATE TABLE IF NOT EXISTS Settings (Component TEXT NOT NULL, UserName TEXT NOT NULL, Key TEXT NOT NULL, " +
                        "Value TEXT, PRIMARY KEY (Component, UserName, Key))", null);
            }
            catch (Exception e)
            {
                Logger.Error("LocalSettingsDb setup failed: " + e.Message);
            }
        }

        public static void Write(SettingItem item)
        {
            Execute("INSERT OR REPLACE INTO Settings (Component, UserName, Key, Value) VALUES (@component, @user, @key, @value)", item);
        }

        public static SettingItem Read(SettingItem item)
        {
            var found = Query("SELECT Component, UserName, Key, Value FROM Settings WHERE Component = @component AND UserName = @user AND Key = @key", item);
            return found.Count > 0 ? found[0] : null;
        }

        public static List<SettingItem> ReadAll(SettingItem item)
        {
            return Query("SELECT Component, UserName, Key, Value FROM Settings WHERE Component = @component AND UserName = @user", item);
        }

        public static int Delete(SettingItem item)
        {
            return Execute("DELETE FROM Settings WHERE Component = @component AND UserName = @user AND Key = @key", item);
        }

        public static int DeleteTable(SettingItem item)
        {
            return Execute("DELETE FROM Settings WHERE Component = @component", item);
        }

        private static int Execute(string sql, SettingItem item)
        {
            lock (Sync)
            {
                using (var connection = Open())
                using (var command = Prepare(connection, sql, item))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static List<SettingItem> Query(string sql, SettingItem item)
        {
            var items = new List<SettingItem>();
            lock (Sync)
            {
                using (var connection = Open())
                using (var command = Prepare(connection, sql, item))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new SettingItem
                        {
                            Component = reader.GetString(0),
                            UserName = reader.GetString(1),
                            Key = reader.GetString(2),
                            Value = reader.IsDBNull(3) ? null : reader.GetString(3)
                        });
                    }
                }
            }

            return items;
        }

        private static SQLiteConnection Open()
        {
            if (_connectionString == null)
            {
                throw new InvalidOperationException("The local settings store is not set up.");
            }

            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private static DbCommand Prepare(SQLiteConnection connection, string sql, SettingItem item)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            if (item != null)
            {
                AddParameter(command, "@component", item.Component ?? string.Empty);
                AddParameter(command, "@user", item.UserName ?? string.Empty);
                AddParameter(command, "@key", item.Key ?? string.Empty);
                AddParameter(command, "@value", item.Value);
            }

            return command;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
