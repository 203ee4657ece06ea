// Stand-in for System.Data.SQLite's SQLiteConnectionStringBuilder: builds the "Data Source=...;Version=..." string.
using System.Data.Common;

namespace System.Data.SQLite
{
    public class SQLiteConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => this["Data Source"] as string;
            set => this["Data Source"] = value;
        }

        public int Version
        {
            get => Convert.ToInt32(this["Version"]);
            set => this["Version"] = value;
        }
    }
}
