/*
 * Holds descriptive fields for one locally installed application as public strings plus an integer
 * flag. The private reset sets every string to "" and IsSpecialKey to 0. Until the fields are
 * assigned, the strings start as null.
 */
namespace ValdeRel
{
    public class LocalApp
    {
        public string reguninst;
        public string DisplayName;
        public string DisplayIcon;
        public string InstallLocation;
        public string InstallSource;
        public string UninstallString;
        public string DisplayVersion;
        public string Execfn;
        public string RegisterKey;
        public string CompareName;  //用于比较的软件名称 
        public int IsSpecialKey;

        private void reset()
        {
            reguninst = "";
            DisplayName = "";
            DisplayIcon = "";
            InstallLocation = "";
            InstallSource = "";
            UninstallString = "";
            DisplayVersion = "";
            Execfn = "";
            RegisterKey = "";
            CompareName = "";
            IsSpecialKey = 0;
        }
    }
}
