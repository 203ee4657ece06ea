/*
 * Reads and writes TzzModel rows in the Tzz table through SQLiteHelper, mapping null strings to
 * SQL NULL and back. ProcessClassificationRecognizer loads all rows through GetAll.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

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
            // Parameters bind by name, so their order in the list need not match the column order.
            _db.ExecuteNonQuery("INSERT INTO Tzz (DisplayName, ProName, Type, MainWindowsTitle, SignInfo, Class, Description, DLLNames,ProNameKeyWords,Probability) VALUES (@DisplayName, @ProName, @Type, @MainWindowsTitle, @SignInfo, @Class, @Description, @DLLNames,@ProNameKeyWords,@Probability)",
                new SQLiteParameter("@DisplayName", model.DisplayName ?? (object)DBNull.Value),
                new SQLiteParameter("@ProName", model.ProName ?? (object)DBNull.Value),
                new SQLiteParameter("@Type", model.Type),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)DBNull.Value),
                new SQLiteParameter("@ProNameKeyWords", model.ProNameKeyWords ?? (object)DBNull.Value),
                new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)DBNull.Value),
                new SQLiteParameter("@Probability", model.Probability)
                );
        }

        public void Update(TzzModel model)
        {
            // Rows are matched on ProName, so every row with that name is overwritten and ProName
            // itself can't change here. A null ProName matches no rows, because NULL never
            // compares equal in SQL.
            _db.ExecuteNonQuery("UPDATE Tzz SET DisplayName=@DisplayName, ProName=@ProName, Type=@Type, MainWindowsTitle=@MainWindowsTitle, SignInfo=@SignInfo, Class=@Class, Description=@Description, DLLNames=@DLLNames,ProNameKeyWords=@ProNameKeyWords,Probability=@Probability WHERE ProName=@ProName",
                new SQLiteParameter("@DisplayName", model.DisplayName ?? (object)DBNull.Value),
                new SQLiteParameter("@ProName", model.ProName ?? (object)DBNull.Value),
                new SQLiteParameter("@Type", model.Type),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)DBNull.Value),
                new SQLiteParameter("@ProNameKeyWords", model.ProNameKeyWords ?? (object)DBNull.Value),
                new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)DBNull.Value),
                new SQLiteParameter("@Probability", model.Probability)
                );
        }

        public void Delete(string proName)
        {
            // Removes every row with this ProName.
            _db.ExecuteNonQuery("DELETE FROM Tzz WHERE ProName=@ProName", new SQLiteParameter("@ProName", proName));
        }

        public List<TzzModel> GetAll()
        {
            // An empty array fills the params argument, since the query has no parameters.
            var dt = _db.ExecuteDataTable("SELECT DisplayName, ProName, Type, MainWindowsTitle, SignInfo, Class, Description, DLLNames,ProNameKeyWords,Probability FROM Tzz", new SQLiteParameter[] { });
            var list = new List<TzzModel>();
            foreach (DataRow row in dt.Rows)
            {
                // Type and Class must not be NULL, because Convert.ToInt32 throws on DBNull. A
                // NULL Probability becomes 0, and NULL strings become null through the as cast.
                list.Add(new TzzModel
                {
                    DisplayName = row["DisplayName"] as string,
                    ProName = row["ProName"] as string,
                    Type = Convert.ToInt32(row["Type"]),
                    MainWindowsTitle = row["MainWindowsTitle"] as string,
                    SignInfo = row["SignInfo"] as string,
                    Class = Convert.ToInt32(row["Class"]),
                    Description = row["Description"] as string,
                    ProNameKeyWords = row["ProNameKeyWords"] as string,
                    DLLNames = row["DLLNames"] as string,
                    Probability = row["Probability"] is DBNull ? 0 : Convert.ToDouble(row["Probability"])
                });
            }
            return list;
        }
    }
}
