/*
 * Describes processes and changes to a boosted set. ProcessInfo carries process ids, name, path
 * and several priority and category fields. BoostProcessInfo keeps only name and path, and
 * BoostChangedInfo sorts such entries into its Added or Deled list through Add.
 */
using System.Collections.Generic;

namespace QUAVAREN.WMD.Models
{
    public class ProcessInfo
    {
        public int ParentProcessId { get; set; } 
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string ProcessPath { get; set; }
        public int Priority { get; set; }
        public int TempPriority { get; set; }
        public int CategoryPriority { get; set; }
        public int Category { get; set; }
    }

    public class BoostProcessInfo
    {
        public string ProcessName { get; set; }
        public string ProcessPath { get; set; }
    }

    public class BoostChangedInfo
    {
        public List<BoostProcessInfo> Added { get; }
        public List<BoostProcessInfo> Deled { get; }

        /// <summary>
        /// Both lists are created here and have no setters, so they are never null, though their
        /// contents can still be changed through the list.
        /// </summary>
        public BoostChangedInfo()
        {
            Added = new List<BoostProcessInfo>();
            Deled = new List<BoostProcessInfo>();
        }

        public void Add(string processName,string processPath, bool isadded)
        {
            // isadded true puts the entry in Added and false puts it in Deled; duplicates are not
            // checked.
            if (isadded)
            {
                Added.Add(new BoostProcessInfo() { ProcessName = processName, ProcessPath = processPath });
            }
            else
            {
                Deled.Add(new BoostProcessInfo() { ProcessName = processName, ProcessPath = processPath });
            }
        }
    }
}
