/*
 * Creates missing UDF folders for configured packaged apps. CreateWebView2Udf takes the package
 * family names that cloud settings supplied when the class was first initialized and keeps those
 * installed for the current user. For each kept app it collects the LocalState\UDF path that does
 * not exist yet, and these checks run inside an ImpersonateHelper scope. The missing paths are
 * then passed, quoted, to WebView2UdfCreator.exe beside this assembly. Missing settings,
 * uninstalled apps, existing folders or an absent executable each end the work quietly.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Windows.Management.Deployment;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.ProcessUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.WebView2
{
    public class WebView2UdfPreheat
    {
        public static void CreateWebView2Udf()
        {
            // The list is read once by the static initializer, so cloud setting changes made later
            // are not picked up until the process restarts.
            List<string> targetPfns = _webView2UdfTargetPfns;
            if (targetPfns.Count == 0)
            {
                return;
            }

            List<string> toCreate = new List<string>();
            using (new ImpersonateHelper())
            {
                foreach (string pfn in targetPfns)
                {
                    if (!IsCurrentUserUwpInstalled(pfn))
                    {
                        continue;
                    }

                    // Resolves to LocalApplicationData\Packages\<pfn>\LocalState\UDF; a PFN listed
                    // twice adds its path twice.
                    string udfPath = Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder
                            .LocalApplicationData),
                        "Packages",
                        pfn,
                        "LocalState",
                        "UDF"
                    );
                    if (!Directory.Exists(udfPath))
                    {
                        toCreate.Add(udfPath);
                    }
                }
            }

            if (toCreate.Count == 0)
            {
                return;
            }

            // Called after the impersonation scope has been disposed.
            LaunchCreator(toCreate.ToArray());
        }

        private static void LaunchCreator(string[] udfPaths)
        {
            try
            {
                // CreatorExePath is null when the assembly directory is unknown; File.Exists
                // returns false for null, so that case also returns here.
                if (!File.Exists(CreatorExePath))
                {
                    return;
                }

                using (var launcher = new ProcessLauncher())
                {
                    // Each path is wrapped in double quotes and joined with spaces, so paths a and
                    // b become "a" "b" and a space inside a path stays within one argument.
                    var args = string.Join(" ", System.Linq.Enumerable.Select(udfPaths, p => $"\"{p}\""));
                    using (var proc = launcher.LaunchUserProcess(CreatorExePath, args, null, false, false))
                    {
                        if (proc != null)
                        {
                            // Waits up to 10 seconds; a process still running is killed and then
                            // awaited without a time limit, so it has exited before disposal.
                            if (!proc.WaitForExit(10000) && !proc.HasExited)
                            {
                                proc.Kill();
                                proc.WaitForExit();
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LogUtil.Logger.Warn($"Exception while launching WebView2UdfCreator: {e.Message}");
            }
        }

        private static string GetCreatorExePath()
        {
            string dir = Path.GetDirectoryName(typeof(WebView2UdfPreheat).Assembly.Location);
            if (!string.IsNullOrEmpty(dir))
            {
                return Path.Combine(dir, "WebView2UdfCreator.exe");
            }

            return null;
        }

        private static bool IsCurrentUserUwpInstalled(string packageFamilyName)
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var pm = new PackageManager();
                    string sid = identity.User?.Value;
                    // A null SID or no matching package returns false, as does any exception,
                    // which is logged as a warning.
                    if (sid != null && System.Linq.Enumerable.ToArray(pm.FindPackagesForUser(sid, packageFamilyName)).Length > 0)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        private static List<string> GetWebView2UdfTargetPfns()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("WebView2UdfTargetPfns", out string val))
                {
                    return JsonConvert.DeserializeObject<List<string>>(val);
                }
            }
            catch (System.Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return new List<string>();
        }

        private static readonly string CreatorExePath = GetCreatorExePath();
        private static List<string> _webView2UdfTargetPfns = GetWebView2UdfTargetPfns();
    }
}
