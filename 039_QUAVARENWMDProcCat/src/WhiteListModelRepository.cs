/*
 * Reads and writes WhiteList rows through SQLiteHelper, with ProcessName as the key for updates
 * and deletes. ProcessClassifyManager reads the whole table on each classification call and
 * matches names against it without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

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
            // Null strings are stored as NULL, and Class is bound as an integer.
            _db.ExecuteNonQuery("INSERT INTO WhiteList (Index_, ProcessName, ExeName, MainWindowsTitle, SignInfo, Class, Description, DLLNames) VALUES (@Index_, @ProcessName, @ExeName, @MainWindowsTitle, @SignInfo, @Class, @Description, @DLLNames)",
                new SQLiteParameter("@Index_", model.Index_ ?? (object)DBNull.Value),
                new SQLiteParameter("@ProcessName", model.ProcessName ?? (object)DBNull.Value),
                new SQLiteParameter("@ExeName", model.ExeName ?? (object)DBNull.Value),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)DBNull.Value),
                new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)DBNull.Value));
        }

        public void Update(WhiteListModel model)
        {
            // ProcessName appears only in the WHERE clause, so renaming needs Delete then Add.
            // Every row with that name is updated.
            _db.ExecuteNonQuery("UPDATE WhiteList SET Index_=@Index_, ExeName=@ExeName, MainWindowsTitle=@MainWindowsTitle, SignInfo=@SignInfo, Class=@Class, Description=@Description, DLLNames=@DLLNames WHERE ProcessName=@ProcessName",
                new SQLiteParameter("@Index_", model.Index_ ?? (object)DBNull.Value),
                new SQLiteParameter("@ProcessName", model.ProcessName ?? (object)DBNull.Value),
                new SQLiteParameter("@ExeName", model.ExeName ?? (object)DBNull.Value),
                new SQLiteParameter("@MainWindowsTitle", model.MainWindowsTitle ?? (object)DBNull.Value),
                new SQLiteParameter("@SignInfo", model.SignInfo ?? (object)DBNull.Value),
                new SQLiteParameter("@Class", model.Class),
                new SQLiteParameter("@Description", model.Description ?? (object)DBNull.Value),
                new SQLiteParameter("@DLLNames", model.DLLNames ?? (object)DBNull.Value));
        }

        public void Delete(string processName)
        {
            // Removes all rows with the given name.
            _db.ExecuteNonQuery("DELETE FROM WhiteList WHERE ProcessName=@ProcessName", new SQLiteParameter("@ProcessName", processName));
        }

        public List<WhiteListModel> GetAll()
        {
            var dt = _db.ExecuteDataTable("SELECT Index_,ProcessName, ExeName, MainWindowsTitle, SignInfo, Class, Description, DLLNames FROM WhiteList", new SQLiteParameter[] { });
            var list = new List<WhiteListModel>();
            foreach (DataRow row in dt.Rows)
            {
                // A NULL Index_ is read back as "0". Class must not be NULL, because
                // Convert.ToInt32 throws on DBNull.
                list.Add(new WhiteListModel
                {
                    Index_ = (row["Index_"] == DBNull.Value) ? "0" : row["Index_"] as string,
                    ProcessName = row["ProcessName"] as string,
                    ExeName = row["ExeName"] as string,
                    MainWindowsTitle = row["MainWindowsTitle"] as string,
                    SignInfo = row["SignInfo"] as string,
                    Class = Convert.ToInt32(row["Class"]),
                    Description = row["Description"] as string,
                    DLLNames = row["DLLNames"] as string,
                });
            }
            return list;
        }
    }
}
