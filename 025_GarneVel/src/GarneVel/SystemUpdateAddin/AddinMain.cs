using System;
using System.Collections.Generic;
using System.Linq;
using Tvsu.Logic;
using static Tvsu.Logic.ProgressThread;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The engine's command line run inside the addin: "-p id%3Bid..." names the packages of the last search to
    /// download and install (other switches: -s session, -c t confirm, -i 1 interactive, -e trigger, -fr force reboot).
    /// </summary>
    public class AddinMain
    {
        /// <summary>How the last run ended.</summary>
        public ThreadStatus LastStatus { get; private set; } = ThreadStatus.idle;

        public ThreadStatus CallProgram_DownloadAndInstallUpdatesHandleResult(List<string> parameters)
        {
            Logger.Info("AddinMain: " + string.Join(" ", parameters));
            var index = parameters.IndexOf("-p");
            var ids = index >= 0 && index + 1 < parameters.Count
                ? parameters[index + 1].Split(new[] { "%3B", ";" }, StringSplitOptions.RemoveEmptyEntries)
                : new string[0];
            var updates = PluginController.Instance.UpdateDetails()
                .Where(u => ids.Any(id => string.Equals(id, u.Id, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            LastStatus = updates.Length == 0
                ? ThreadStatus.FINISHED
                : PluginController.Instance.DownLoadAndInstallUpdates(updates, new Tvsu.Beans.Update[0], null).Result;
            return LastStatus;
        }
    }
}
