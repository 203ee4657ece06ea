/*
 * Holds string fields describing one store-listed application, plus an array of install location
 * file names. The private reset blanks every string and each element of InstallLocationfile in
 * place, keeping the array's length. It needs that array to be non-null, since the loop reads its
 * Length.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.CSharp.RuntimeBinder;

namespace ValdeRel
{
    public class StoreApp
    {
        public string softid;
        public string softName;
        public string reguninst;
        public string exec;
        public string InstallLocation;
        public string[] InstallLocationfile;
        public string InstallSource;
        public string InstallSourcefile;
        public string UninstallString;
        public string UninstallStringfile;
        public string DisplayIcon;
        public string DisplayIconfile;
        public string bits;
        public string installed;

        private void reset()
        {
            softid = "";
            softName = "";
            reguninst = "";
            exec = "";
            InstallLocation = "";
            // For example, a three-element array becomes three empty strings rather than being
            // replaced.
            for (int i = 0; i < InstallLocationfile.Length; i++)
            {
                InstallLocationfile[i] = "";
            }

            InstallSource = "";
            InstallSourcefile = "";
            UninstallString = "";
            UninstallStringfile = "";
            DisplayIcon = "";
            DisplayIconfile = "";
            bits = "";
            installed = "";
        }
    }
}
