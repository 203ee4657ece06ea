/*
 * One feature row from the Tzz table. Class is the category it votes for, and Probability is its
 * weight in ProbalilityCalcultor.
 */
using System;

namespace QUAVAREN.WMD.ProcCat
{
    public class TzzModel
    {
        public string DisplayName { get; set; }
        public string ProName { get; set; }
        public int Type { get; set; }
        public string MainWindowsTitle { get; set; }
        public string SignInfo { get; set; }
        public int Class { get; set; }
        public string Description { get; set; }
        public string DLLNames { get; set; }
        public string ProNameKeyWords { get; set; }
        public double Probability { get; set; }
    }
}
