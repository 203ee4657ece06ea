using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;

namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// The user-visible update history, one row per package (its last result), in the SQLite file
    /// editable_update_history.db of the addin's session folder (the file 019 migrates from the legacy plugin).
    /// </summary>
    public sealed class UpdateHistoryRecorder
    {
        private const string DbFileName = "editable_update_history.db";

        private static readonly Lazy<UpdateHistoryRecorder> _instance = new Lazy<UpdateHistoryRecorder>(() => new UpdateHistoryRecorder());

        private static readonly string[] Columns =
            { "Id", "PackageName", "PackageDesc", "Version", "InstallDate", "Status", "PackageSize", "PackageReleaseDate", "RebootType", "Crc", "HardwareId", "PackageSeverity" };

        private readonly object _sync = new object();

        public static UpdateHistoryRecorder Instance => _instance.Value;

        /// <summary>The text a status is recorded as.</summary>
        public static string ParseStatus(UpdateStatus status)
        {
            return status.ToString();
        }

        public static string DbPath => Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", DbFileName);

        /// <summary>Records (or replaces) the package's entry with the update's data and the result.</summary>
        public void RecordUpdateInstallationResult(Update update, UpdateStatus status)
        {
            if (update == null)
            {
                return;
            }
            var package = update.Package;
            var row = new DetailedUpdateHistory
            {
                Id = update.Id,
                PackageName = package?.Name,
                PackageDesc = update.Title,
                Version = package?.Version,
                InstallDate = update.InstallDate != 0 ? update.InstallDate : DateTime.Now.Ticks,
                Status = ParseStatus(status),
                PackageSize = update.DownloadSize.ToString(),
                PackageReleaseDate = package == null ? string.Empty : package.ReleaseDate.ToString("yyyy-MM-dd"),
                RebootType = package?.Reboot?.Type.ToString(),
                Crc = update.XMLSHA256,
                HardwareId = update.HardwareId,
                PackageSeverity = package?.Severity?.Type.ToString(),
            };
            Execute("INSERT OR REPLACE INTO History (" + string.Join(",", Columns) + ") VALUES (" +
                    string.Join(",", Columns.Select(c => "@" + c)) + ")",
                cmd => { foreach (var c in Columns) AddParameter(cmd, "@" + c, typeof(DetailedUpdateHistory).GetProperty(c).GetValue(row)); });
        }

        /// <summary>All entries, newest first.</summary>
        public DetailedUpdateHistory[] GetUpdateHistory()
        {
            return Query("SELECT " + string.Join(",", Columns) + " FROM History ORDER BY InstallDate DESC", null).ToArray();
        }

        public Dictionary<string, DetailedUpdateHistory> GetUpdateHistoryMap()
        {
            return GetUpdateHistory().GroupBy(h => h.Id).ToDictionary(g => g.Key, g => g.First());
        }

        public DetailedUpdateHistory SelectById(string id)
        {
            return Query("SELECT " + string.Join(",", Columns) + " FROM History WHERE Id = @Id", cmd => AddParameter(cmd, "@Id", id)).FirstOrDefault();
        }

        public void Delete(string id)
        {
            Execute("DELETE FROM History WHERE Id = @Id", cmd => AddParameter(cmd, "@Id", id));
        }

        /// <summary>When the last successful install was (sortable local time), or "" when none was.</summary>
        public string GetLastInstalledTime()
        {
            var installed = new[] { ParseStatus(UpdateStatus.INSTALL_SUCCESSFUL) };
            var last = GetUpdateHistory().Where(h => installed.Contains(h.Status)).Select(h => h.InstallDate).DefaultIfEmpty(0).Max();
            return last == 0 ? string.Empty : new DateTime(last).ToString("s");
        }

        private List<DetailedUpdateHistory> Query(string sql, Action<DbCommand> bind)
        {
            var rows = new List<DetailedUpdateHistory>();
            Run(sql, bind, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new DetailedUpdateHistory();
                        for (int i = 0; i < Columns.Length; i++)
                        {
                            var property = typeof(DetailedUpdateHistory).GetProperty(Columns[i]);
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            property.SetValue(row, value == null ? null : Convert.ChangeType(value, property.PropertyType));
                        }
                        rows.Add(row);
                    }
                }
            });
            return rows;
        }

        private void Execute(string sql, Action<DbCommand> bind)
        {
            Run(sql, bind, cmd => cmd.ExecuteNonQuery());
        }

        private void Run(string sql, Action<DbCommand> bind, Action<DbCommand> work)
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
                    using (var connection = new SQLiteConnection("Data Source=" + DbPath))
                    {
                        connection.Open();
                        using (var create = connection.CreateCommand())
                        {
                            create.CommandText = "CREATE TABLE IF NOT EXISTS History (Id TEXT PRIMARY KEY, PackageName TEXT, PackageDesc TEXT, Version TEXT, " +
                                                 "InstallDate INTEGER, Status TEXT, PackageSize TEXT, PackageReleaseDate TEXT, RebootType TEXT, Crc TEXT, HardwareId TEXT, PackageSeverity TEXT)";
                            create.ExecuteNonQuery();
                        }
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            bind?.Invoke(cmd);
                            work(cmd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("UpdateHistoryRecorder: " + ex.Message);
                }
            }
        }

        private static void AddParameter(DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }
    }
}
