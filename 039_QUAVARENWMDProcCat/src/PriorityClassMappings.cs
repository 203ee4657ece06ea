/*
 * Loads the PriClassRel pairs into a static ClassID-to-PriID map on the first lookup, then serves
 * priorities from that map for the life of the process.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.SQLite;

namespace QUAVAREN.WMD.ProcCat
{
    public class PriorityClassMappings
    {
        //类别与优先级的对应关系
        private static bool m_Initialized = false;
        private static Dictionary<int, int> m_PriorityClassMapping = new Dictionary<int, int>();

        private static void Initialize()
        {
            // The flag is set before loading, so the table is read at most once and later database
            // changes are not seen.
            if (m_Initialized)
                return;
            m_Initialized = true;
            PriClassRelRepository repository = new PriClassRelRepository(new SQLiteHelper(PathHelper.GetDBFilePath()));
            List<PriClassRel> priClasses = repository.GetAll();
            m_PriorityClassMapping.Clear();
            foreach (var pair in priClasses)
            {
                // When a ClassID appears more than once, the first row returned wins.
                if (!m_PriorityClassMapping.ContainsKey(pair.ClassID))
                {
                    m_PriorityClassMapping[pair.ClassID] = pair.PriID;
                }
            }
        }

        public static int GetPriorityByClassId(int classid)
        {
            Initialize();
            if (m_PriorityClassMapping.ContainsKey(classid))
            {
                return m_PriorityClassMapping[classid];
            }
            // A class ID with no row gives priority 0.
            return 0;
        }
    }
}
