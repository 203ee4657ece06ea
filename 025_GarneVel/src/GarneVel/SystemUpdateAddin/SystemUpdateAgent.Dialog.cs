using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Tvsu.Beans;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The install dialog in the two forms .5's older paths call: both show the dialog of
    /// IsContinueAfterPopNotifyMessageBox(string[], Dictionary, ...) and keep the answer where the force-mode install
    /// reads it (SavePopMessageBoxResult).
    /// </summary>
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Asks about the updates on a worker task and gives the ones to install in force mode: those the database
        /// knows, less the ignored ones when <paramref name="detectIgnorePackage"/> is set.
        /// </summary>
        public Task<string[]> IsContinueAfterPopNotifyMessageBox(string[] updatelist, Dictionary<string, Update> availableUpdateList, bool supportDefer,
            bool detectIgnorePackage, bool supportLater = false, bool autoClose = true, bool onlyShowRebootPackage = true)
        {
            return Task.Run(() =>
            {
                var forced = (updatelist ?? new string[0]).Where(id => availableUpdateList != null && availableUpdateList.ContainsKey(id)
                    && !(detectIgnorePackage && availableUpdateList[id].IngoreUpdate)).ToArray();
                SavePopMessageBoxResult((int)IsContinueAfterPopNotifyMessageBox(forced, availableUpdateList, supportDefer,
                    supportLater: supportLater, autoClose: autoClose, onlyShowRebootPackage: onlyShowRebootPackage));
                return forced;
            });
        }

        /// <summary>Asks about the updates a request names (the updates of the plugin database).</summary>
        public SUMessageBox.Win32DialogResult IsContinueAfterPopNotifyMessageBox(DownloadAndInstallRequest.IdsToUpdateSet ids, bool supportDefer,
            bool supportLater, bool onlyShowRebootPackage)
        {
            var updateIds = ids.UpdateIds?.ToArray() ?? new string[0];
            return IsContinueAfterPopNotifyMessageBox(updateIds, GetAvailableUpdateList(updateIds).Result, supportDefer,
                supportLater: supportLater, onlyShowRebootPackage: onlyShowRebootPackage);
        }
    }
}
