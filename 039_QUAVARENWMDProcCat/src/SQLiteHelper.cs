/*
 * Thin wrapper over System.Data.SQLite, used by every repository. Each call opens its own
 * connection from the stored connection string, runs one command and disposes both, so no
 * connection or transaction spans two calls. The helper methods build INSERT, UPDATE, DELETE and
 * SELECT text from table and column names and pass the values as parameters.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace QUAVAREN.WMD.ProcCat
{
    public class SQLiteHelper
    {
        private string _connectionString;

        public SQLiteHelper(string databasePath)
        {
            // A missing database becomes an empty file with no tables, so the first query fails
            // instead of the constructor.
            if (!System.IO.File.Exists(databasePath))
            {
                // 如果数据库文件不存在，则创建新的数据库文件
                SQLiteConnection.CreateFile(databasePath);
            }

            _connectionString = $"Data Source={databasePath};Version=3;";

        }

        public int ExecuteNonQuery(string sql, params SQLiteParameter[] parameters)
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    // Returns the number of rows changed.
                    return command.ExecuteNonQuery();
                }
            }
        }

        public DataTable ExecuteDataTable(string sql, params SQLiteParameter[] parameters)
        {
            DataTable dataTable = new DataTable();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    using (var adapter = new SQLiteDataAdapter(command))
                    {
                        // Fill copies the rows before the connection closes, so the returned
                        // DataTable is usable after this method returns.
                        adapter.Fill(dataTable);
                    }
                }
            }
            return dataTable;
        }

        public object ExecuteScalar(string sql, params SQLiteParameter[] parameters)
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    // Returns the first column of the first row, or null when there are no rows.
                    return command.ExecuteScalar();
                }
            }
        }

        // 新增插入数据的方法
        public void InsertData(string tableName, string[] columns, object[] values)
        {
            if (columns.Length != values.Length)
            {
                throw new ArgumentException("列和值的数量必须相同");
            }

            string columnsPart = string.Join(", ", columns);
            // Each parameter name carries its column index to stay unique: columns {Name, Age}
            // give @Name0 and @Age1.
            string valuesPart = string.Join(", ", columns.Select((col, index) => $"@{col}{index}"));
            // Table and column names go into the SQL text as given. Only the values are passed as
            // parameters.
            string sql = $"INSERT INTO {tableName} ({columnsPart}) VALUES ({valuesPart})";

            SQLiteParameter[] parameters = new SQLiteParameter[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                // A null value is sent as DBNull, so the column is set to NULL.
                parameters[i] = new SQLiteParameter($"@{columns[i]}{i}", values[i] ?? DBNull.Value);
            }

            ExecuteNonQuery(sql, parameters);
        }

        // 新增更新数据的方法
        public void UpdateData(string tableName, string[] columns, object[] values, string whereClause, params SQLiteParameter[] whereParameters)
        {
            if (columns.Length != values.Length)
            {
                throw new ArgumentException("列和值的数量必须相同");
            }

            string setClause = string.Join(", ", columns.Select((col, index) => $"{col} = @{col}{index}"));
            string sql = $"UPDATE {tableName} SET {setClause} WHERE {whereClause}";

            // Value parameters come first, then the caller's WHERE parameters. The WHERE parameter
            // names must not collide with the generated @ColumnN names.
            SQLiteParameter[] parameters = new SQLiteParameter[columns.Length + whereParameters.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                parameters[i] = new SQLiteParameter($"@{columns[i]}{i}", values[i] ?? DBNull.Value);
            }
            Array.Copy(whereParameters, 0, parameters, columns.Length, whereParameters.Length);

            ExecuteNonQuery(sql, parameters);
        }
        // 新增删除数据的方法
        public void DeleteData(string tableName, string whereClause, params SQLiteParameter[] parameters)
        {
            // whereClause is inserted as text, so its values must come through the parameters.
            string sql = $"DELETE FROM {tableName} WHERE {whereClause}";
            ExecuteNonQuery(sql, parameters);
        }

        // 新增查询数据的方法
        public DataTable SelectData(string tableName, string[] columns = null, string whereClause = null, params SQLiteParameter[] parameters)
        {
            // A null column list selects every column, and a null or empty whereClause leaves out
            // WHERE.
            string columnsPart = columns != null ? string.Join(", ", columns) : "*";
            string sql = $"SELECT {columnsPart} FROM {tableName}";
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += $" WHERE {whereClause}";
            }
            return ExecuteDataTable(sql, parameters);
        }
    }
}
