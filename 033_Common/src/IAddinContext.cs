/*
 * Supplies the add-in's settings, app whitelists and per-user consent. TelemetryResponder relies
 * on IsMetricEnabled and the two whitelist sets, and AddinEntry calls LoadSettings on the Ioc
 * instance before the uploader starts.
 */
using System.Collections.Generic;
using Common.Model.Device;

namespace Common
{
    public interface IAddinContext
    {
        long DataRemainTime { get; }
        int PackageSize { get; }
        int PackagesPerUpload { get; }
        long TransmissionInterval { get;}
        List<int> SkipError { get; }
        string LogonUserId { get; }
        string SystemUserId { get; }
        ISet<string> AppWhiteList { get; }
        ISet<string> AppWhiteListForEnforcedApi { get; }
        IDictionary<string, string> LudpGeoMap { get; }
        void LoadSettings();
        bool IsMetricEnabled(string sid);
        string GetFakeUid(string sid);
        MachineInfo GetMachineInfo(bool fromCache = false);
    }
}
