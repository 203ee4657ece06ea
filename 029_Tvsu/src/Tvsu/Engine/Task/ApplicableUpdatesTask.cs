using System.Collections.Generic;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    /// <summary>
    /// Finds the updates for this machine (the response): the catalogue of the update server (quest), the
    /// descriptors it lists (fetched, then loaded: signature, hash and policy checks), then their rules.
    /// </summary>
    public class ApplicableUpdatesTask : Task
    {
        private readonly Tvt.Util.Enum.ExecuteType _executeType;
        private readonly bool _isCmdNeedFilter;
        private readonly AutoUpdateRequest _request;

        public ApplicableUpdatesTask(Tvt.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter, AutoUpdateRequest request)
        {
            _executeType = executeType;
            _isCmdNeedFilter = isCmdNeedFilter;
            _request = request;
        }

        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new HelpCenterQuestProcess(1, 1, folder => spDelegate?.Invoke(folder));
            yield return new DescriptorDownloaderProcess();
            yield return new DescriptorLoaderProcess(spDelegate, _executeType, _isCmdNeedFilter, _request);
            yield return new ApplicabilityProcess();
        }
    }
}
