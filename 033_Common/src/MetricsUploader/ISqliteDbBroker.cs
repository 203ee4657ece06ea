using Common.Model.Sql;

namespace Common.MetricsUploader
{
    public interface ISqliteDbBroker
    {
        /// <summary>
        /// The store of one table; null when the database can't be used.
        /// </summary>
        ISqliteTableBroker GetTableBroker(TableType tableType);
    }
}
