// Stand-in for System.Data.SQLite's SQLiteTransaction: the transaction the stand-in connection began.
using System.Data.Common;

namespace System.Data.SQLite
{
    public class SQLiteTransaction : IDisposable
    {
        private SQLiteTransaction(DbTransaction inner)
        {
            Inner = inner;
        }

        internal DbTransaction Inner { get; }

        public static implicit operator SQLiteTransaction(DbTransaction inner)
        {
            return inner == null ? null : new SQLiteTransaction(inner);
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }
}
