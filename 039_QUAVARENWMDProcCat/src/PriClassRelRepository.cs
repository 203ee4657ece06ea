/*
 * Stores ClassID-to-PriID pairs in the PriClassRel table. PriorityClassMappings reads them through
 * GetAll to find a category's priority.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace QUAVAREN.WMD.ProcCat
{
    public class PriClassRelRepository
    {
        private readonly SQLiteHelper _db;
        public PriClassRelRepository(SQLiteHelper db)
        {
            _db = db;
        }

        public void Add(PriClassRel model)
        {
            // There is no duplicate check, so one ClassID can get several rows.
            // PriorityClassMappings keeps only the first row returned.
            _db.ExecuteNonQuery("INSERT INTO PriClassRel (ClassID, PriID) VALUES (@ClassID, @PriID)",
                new SQLiteParameter("@ClassID", model.ClassID),
                new SQLiteParameter("@PriID", model.PriID));
        }
        public void Delete(int classID,int priID)
        {
            // Both IDs must match, so only that exact pair is removed.
            _db.ExecuteNonQuery("DELETE FROM PriClassRel WHERE ClassID=@ClassID AND PriID=@PriID",
                new SQLiteParameter("@ClassID", classID), 
                new SQLiteParameter("@PriID", priID));
        }

        public List<PriClassRel> GetAll()
        {
            var dt = _db.ExecuteDataTable("SELECT ClassID,PriID FROM PriClassRel", new SQLiteParameter[] { });
            var list = new List<PriClassRel>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new PriClassRel
                {
                    ClassID = Convert.ToInt32(row["ClassID"]),
                    PriID = Convert.ToInt32(row["PriID"]),
                });
            }
            return list;
        }
    }
}
