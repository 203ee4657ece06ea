using System;
using System.Collections.Generic;
using System.IO;
using Common.Model.Sql;
using Common.Utils;
using Evritra.VantageService.Utilities.LogUtil;

namespace Common.MetricsUploader
{
    /// <summary>
    /// The addin's SQLite database: &lt;ProgramData&gt;/Evritra/VantageService/VantageTelemetryAddin/&lt;dbName&gt;,
    /// the name the addin registered in Ioc.
    /// </summary>
    public class SqliteDbBroker : ISqliteDbBroker
    {
        private readonly Dictionary<TableType, ISqliteTableBroker> _tables = new Dictionary<TableType, ISqliteTableBroker>();

        public string DbPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Evritra", "VantageService", "VantageTelemetryAddin", Ioc.GetStringValue("dbName"));

        public ISqliteTableBroker GetTableBroker(TableType tableType)
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(tableType, out var table))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
                        table = _tables[tableType] = new SqliteTableBroker(DbPath, tableType.ToString());
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"cannot open table {tableType} of {DbPath}: {e.Message}");
                    }
                }

                return table;
            }
        }
    }
}
