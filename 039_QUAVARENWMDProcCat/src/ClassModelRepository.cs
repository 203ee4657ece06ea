/*
 * Reads and writes the Class table through SQLiteHelper. ClassID is the key for Update and Delete,
 * and a null ClassName is stored as NULL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace QUAVAREN.WMD.ProcCat
{
    public class ClassModelRepository
    {
        private readonly SQLiteHelper _db;
        public ClassModelRepository(SQLiteHelper db)
        {
            _db = db;
        }

        public void Add(ClassModel model)
        {
            // The caller supplies ClassID; this method does not assign one.
            _db.ExecuteNonQuery("INSERT INTO Class (ClassID, ClassName) VALUES (@ClassID, @ClassName)",
                new SQLiteParameter("@ClassID", model.ClassID),
                new SQLiteParameter("@ClassName", model.ClassName ?? (object)DBNull.Value));
        }

        public void Update(ClassModel model)
        {
            // Only ClassName changes. A ClassID with no matching row updates nothing and raises no
            // error.
            _db.ExecuteNonQuery("UPDATE Class SET ClassName=@ClassName WHERE ClassID=@ClassID",
                new SQLiteParameter("@ClassID", model.ClassID),
                new SQLiteParameter("@ClassName", model.ClassName ?? (object)DBNull.Value));
        }

        public void Delete(int classID)
        {
            _db.ExecuteNonQuery("DELETE FROM Class WHERE ClassID=@ClassID", new SQLiteParameter("@ClassID", classID));
        }

        public List<ClassModel> GetAll()
        {
            var dt = _db.ExecuteDataTable("SELECT ClassID,ClassName FROM Class", new SQLiteParameter[] { });
            var list = new List<ClassModel>();
            // ClassID must not be NULL, because Convert.ToInt32 throws on DBNull. A NULL ClassName
            // becomes null through the as cast.
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new ClassModel
                {
                    ClassID = Convert.ToInt32(row["ClassID"]),
                    ClassName = row["ClassName"] as string,
                });
            }
            return list;
        }
    }
}
