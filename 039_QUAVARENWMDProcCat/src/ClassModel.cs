/*
 * Plain records for the Class and PriClassRel tables, filled by their repositories.
 */
namespace QUAVAREN.WMD.ProcCat
{
    public class ClassModel
    {
        public int ClassID { get; set; }
        public string ClassName { get; set; }
    }
    public class PriClassRel
    {
        public int ClassID { get; set; }
        public int PriID { get; set; }
    }
}
