using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Tvsu.Beans;
using Tvsu.Logic;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Asks the engine for the state of the updates a download-and-install request is about: the updates of the
    /// last search, searched again when there are none yet.
    /// </summary>
    public class Messages
    {
        public async Task<UpdatesConfiguration> GetUpdatesConfigurationAsync(DownloadAndInstallRequest request)
        {
            var updates = PluginController.Instance.UpdateDetails();
            if (updates.Length == 0)
            {
                await PluginController.Instance.SearchUpdates(null, Tvt.Util.Enum.ExecuteType.SCAN, false, null).ConfigureAwait(false);
                updates = PluginController.Instance.UpdateDetails();
            }

            return new UpdatesConfiguration(updates);
        }
    }

    /// <summary>Updates with their state, as one source (the addin's own runs or a contract's) sees them.</summary>
    public class UpdatesConfiguration
    {
        private readonly Update[] _updates;

        public UpdatesConfiguration(Update[] updates)
        {
            _updates = updates;
        }

        public Update[] GetUpdates(UpdateSource source, Func<Update, bool> predicate) =>
            _updates.Where(u => (string.IsNullOrEmpty(u.Source) || u.Source == source.ToString()) && predicate(u)).ToArray();
    }
}
