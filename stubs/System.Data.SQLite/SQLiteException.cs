// Stand-in for System.Data.SQLite's SQLiteException: what the stand-in's commands throw for an SQLite error.
using System.Data.Common;

namespace System.Data.SQLite
{
    public class SQLiteException : DbException
    {
        public SQLiteException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
