/*
 * Reads and writes TzzModel rules in the SQLite table tzz through the SQLiteHelper passed to the
 * constructor. Each property maps to the column of the same name, except Probability, which is
 * stored in column P. Null strings are written as SQL NULL, and GetAll turns NULL back into null,
 * 0 or 0.0. Update and Delete find rows by ProName, so that column serves as the rule's key.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using QUAVAREN.WMD.ProcCat;
namespace QUAVAREN.WMD.ProcCat
{
    public class TzzModelRepository
    {
        private readonly SQLiteHelper _db;
        public TzzModelRepository(SQLiteHelper db)
        {
            _db = db;
        }
        public void Add(TzzModel model)
        {
            // Add does not check for an existing ProName. If the table accepts a duplicate name,
            // later Update and Delete calls act on all rows that share it.
            _db.ExecuteNonQuery("INSERT INTO tzz (DisplayName, ProName, Type, MainWindowsTitle, SignInfo, Class,Description,DLLNames,P,ProNameKeyWords) VALUES (@DisplayName, @ProName, @Type, @MainWindowsTitle, @SignInfo, @Class, @Description,@DLLNames,@P,@ProNameKeyWords)",
                new SQLiteParameter("@DisplayName", model.DisplayName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@ProName", model.ProName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Type", model.Type),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)System.DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)System.DBNull.Value),
                 new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)System.DBNull.Value),
                 new SQLiteParameter("@P", model.Probability),
                 new SQLiteParameter("@ProNameKeyWords", model.ProNameKeyWords ?? (object)System.DBNull.Value)
                 );
        }
        public void Update(TzzModel model)
        {
            // @ProName is both the new value and the WHERE key, so Update cannot rename a rule. It
            // rewrites every row whose ProName equals model.ProName, and a null ProName matches no
            // row because comparing with NULL is never true. Parameters bind by name, so their
            // order differing from Add does not matter.
            _db.ExecuteNonQuery("UPDATE tzz SET DisplayName=@DisplayName, ProName=@ProName, Type=@Type, MainWindowsTitle=@MainWindowsTitle, SignInfo=@SignInfo, Class=@Class, Description=@Description,DLLNames=@DLLNames,P=@P,ProNameKeyWords=@ProNameKeyWords WHERE ProName=@ProName",
                new SQLiteParameter("@DisplayName", model.DisplayName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@ProName", model.ProName ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Type", model.Type),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)System.DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)System.DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)System.DBNull.Value),
                new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)System.DBNull.Value),
                new SQLiteParameter("@ProNameKeyWords", model.ProNameKeyWords ?? (object)System.DBNull.Value),
                new SQLiteParameter("@P", model.Probability)
                 );
        }
        public void Delete(string proName)
        {
            // Removes every row with that ProName and does nothing when no row matches.
            _db.ExecuteNonQuery("DELETE FROM tzz WHERE ProName=@ProName", new SQLiteParameter("@ProName", proName));
        }
        public List<TzzModel> GetAll()
        {
            // The columns are named explicitly so the row indexers below find them whatever the
            // table's column order.
            var table = _db.ExecuteDataTable("SELECT DisplayName, ProName, Type, MainWindowsTitle, SignInfo, Class, Description,DLLNames,P,ProNameKeyWords FROM tzz");
            var list = new List<TzzModel>();
            foreach (DataRow row in table.Rows)
            {
                // A NULL Type or Class reads back as 0 and a NULL P as 0.0. String columns come
                // back as null either when they are NULL or when their value is not a string.
                list.Add(new TzzModel
                {
                    DisplayName = row["DisplayName"] == System.DBNull.Value ? null : row["DisplayName"] as string,
                    ProName = row["ProName"] == System.DBNull.Value ? null : row["ProName"] as string,
                    Type = row["Type"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(row["Type"]),
                    MainWindowsTitle = row["MainWindowsTitle"] == System.DBNull.Value ? null : row["MainWindowsTitle"] as string,
                    SignInfo = row["SignInfo"] == System.DBNull.Value ? null : row["SignInfo"] as string,
                    Class = row["Class"] == System.DBNull.Value ? 0 : System.Convert.ToInt32(row["Class"]),
                    Description = row["Description"] == System.DBNull.Value ? null : row["Description"] as string,
                    DLLNames = row["DLLNames"] == System.DBNull.Value ? null : row["DLLNames"] as string,
                    ProNameKeyWords = row["ProNameKeyWords"] == System.DBNull.Value ? null : row["ProNameKeyWords"] as string,
                    Probability = row["P"] == System.DBNull.Value ? 0.0 : (double)row["P"]
                });
            }
            // Returns an empty list when the table has no rows.
            return list;
        }
    }
}
