/*
 * Stores WhiteListModel entries in the SQLite table whitelist through the SQLiteHelper passed in,
 * keeping AppTitle in column APPTitle. ProcessName is the row key for Update and Delete, and
 * GetAll maps NULL values back to null or 0.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using QUAVAREN.WMD.ProcCat;
namespace QUAVAREN.WMD.ProcCat
{
    public class WhiteListModelRepository
    {
        private readonly SQLiteHelper _db;
        public WhiteListModelRepository(SQLiteHelper db)
        {
            _db = db;
        }
        public void Add(WhiteListModel model)
        {
            _db.ExecuteNonQuery("INSERT INTO whitelist (APPTitle, ProcessName, Class) VALUES (@APPTitle, @ProcessName, @Class)",
                new SQLiteParameter("@APPTitle", model.AppTitle ?? (object)System.DBNull.Value),
                new SQLiteParameter("@ProcessName", model.ProcessName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Class", model.Class)
                 );
        }
        public void Update(WhiteListModel model)
        {
            // Because ProcessName is both the value being set and the value matched, Update
            // changes only the title and class of rows that already hold that name. It cannot
            // rename an entry.
            _db.ExecuteNonQuery("UPDATE whitelist SET APPTitle=@APPTitle, ProcessName=@ProcessName, Class=@Class WHERE ProcessName=@ProcessName",
                new SQLiteParameter("@APPTitle", model.AppTitle ?? (object)System.DBNull.Value),
                new SQLiteParameter("@ProcessName", model.ProcessName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Class", model.Class)
                 );
        }
        public void Delete(string proName)
        {
            _db.ExecuteNonQuery("DELETE FROM whitelist WHERE ProcessName=@ProcessName", new SQLiteParameter("@ProcessName", proName));
        }
        public List<WhiteListModel> GetAll()
        {
            var table = _db.ExecuteDataTable("SELECT ProcessName, APPTitle, Class FROM whitelist");
            var list = new List<WhiteListModel>();
            foreach (DataRow row in table.Rows)
            {
                // The object initializer runs after the parameterless constructor, so a NULL
                // column replaces that property's empty-string default with null.
                list.Add(new WhiteListModel
                {
                    ProcessName = row["ProcessName"] == System.DBNull.Value ? null : row["ProcessName"] as string,
                    AppTitle = row["APPTitle"] == System.DBNull.Value ? null : row["APPTitle"] as string,
                    Class = row["Class"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(row["Class"])
                });
            }
            return list;
        }
    }
}
