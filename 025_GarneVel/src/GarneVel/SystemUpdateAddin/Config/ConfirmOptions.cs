using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvt.XmlPackageProcessor;

namespace GarneVel.SystemUpdateAddin.Config
{
    /// <summary>How the user is asked before updates install: which buttons (defer, later), whether the dialog closes
    /// by itself, the restart-delayed offer, the updates it lists, the asking app, do-not-disturb, and the handler of a
    /// cancelled scheduled install.</summary>
    public class ConfirmOptions
    {
        // The by-list install's default: no options (its one caller, .11, passes its own).
        public const ConfirmOptions COF_DEFERRABLE = null;

        public ConfirmOptions()
        {
        }

        public ConfirmOptions(bool supportDefer, bool supportSilient, bool supportLater, Enum triggerType)
        {
            SupportDefer = supportDefer;
            shouldSupportSilient = supportSilient;
            SupportLater = supportLater;
            this.triggerType = triggerType;
        }

        public bool SupportDefer { get; set; }

        public bool SupportLater { get; set; }

        public bool AutoClose { get; set; }

        // The same options under the names the older install run reads them by.
        public bool shouldSupportDefer { get => SupportDefer; set => SupportDefer = value; }

        public bool shouldSupportLater { get => SupportLater; set => SupportLater = value; }

        public bool shouldAutoClose { get => AutoClose; set => AutoClose = value; }

        public bool ShowRebootDelayed { get; set; }

        public Dictionary<string, Update> AvailableUpdateList { get; set; }

        public string AppName { get; set; }

        public bool DetectDND { get; set; }

        public Action CancelScheduleUpdateHandler { get; set; }

        /// <summary>Install without asking (as an automatic update).</summary>
        public bool shouldSupportSilient { get; set; }

        /// <summary>What started the run (the agent's trigger kinds).</summary>
        public Enum triggerType { get; set; }

        /// <summary>Whether installing uses up one deferral.</summary>
        public bool decreaseDefercount { get; set; } = true;

        /// <summary>Whether the dialog lists only the packages that need a restart.</summary>
        public bool shouldOnlyShowRebootPackage { get; set; } = true;

        /// <summary>The answer of the last update dialog shown.</summary>
        public SUMessageBox.Win32DialogResult LastShowMessageBoxResult => UpateTaskListDataBase.MessageBoxResult;

        /// <summary>The listed updates any of the force-install queries takes (all of them when there are no queries).</summary>
        public Task<string[]> FilterForceListActions(string[] updatelist, Dictionary<string, Update> availableUpdateList, IEnumerable<Func<Update, bool>> forceInstallQueryActions)
        {
            var queries = forceInstallQueryActions?.ToList() ?? new List<Func<Update, bool>>();
            return Task.FromResult(Known(updatelist, availableUpdateList).Where(id => queries.Count == 0 || queries.Any(q => q(availableUpdateList[id]))).ToArray());
        }

        /// <summary>The listed updates that need a restart (forced or delayed), when only those are shown; else all known ones.</summary>
        public Task<string[]> FilterForceRebootList(string[] updatelist, Dictionary<string, Update> availableUpdateList)
        {
            return Task.FromResult(Known(updatelist, availableUpdateList)
                .Where(id => !shouldOnlyShowRebootPackage || IsRebootPackage(availableUpdateList[id])).ToArray());
        }

        /// <summary>The updates of the list to install in force mode: the known ones, narrowed to restart packages as above.</summary>
        public Task<string[]> FilterForceList(string[] updatelist, Dictionary<string, Update> availableUpdateList) =>
            FilterForceRebootList(updatelist, availableUpdateList);

        private static IEnumerable<string> Known(string[] updatelist, Dictionary<string, Update> availableUpdateList) =>
            (updatelist ?? new string[0]).Where(id => id != null && availableUpdateList != null && availableUpdateList.ContainsKey(id));

        private static bool IsRebootPackage(Update update) =>
            update?.Package?.Reboot != null && (update.Package.Reboot.Type == RebootType.Forced || update.Package.Reboot.Type == RebootType.Delayed);
    }
}
