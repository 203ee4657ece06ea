using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarneVel.Dependency
{
    internal sealed class AppxSvcVersionDetector : IAppVersionDetector
    {
        public async Task<string> GetAppVersion()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
                // This check only gates the search. The folder searched sits under the base
                // directory itself, not under its parent.
                if (dir.Parent != null)
                {
                    DirectoryInfo searchDir = new DirectoryInfo(Path.Combine(dir.FullName, "VantageService\\"));
                    foreach (var item in searchDir.GetFiles("VantageService*.cab", SearchOption.TopDirectoryOnly))
                    {
                        if (Regex.IsMatch(item.Name, @"VantageService(\.\d+){4}\.cab"))
                        {
                            var regex = new Regex(@"(\d+\.){3}\d+");
                            return regex.Match(item.Name).Value;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Exception while GetAppxSvcVersion. Msg: " + ex.Message);
            }
            return "0.0.0.0";
        }
    }
}
