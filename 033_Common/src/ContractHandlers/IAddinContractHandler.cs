using System;
using Evritra.VantageService.Utilities.Contract;

namespace Common.ContractHandlers
{
    /// <summary>
    /// The Vantage.Telemetry commands, as the request dispatcher calls them.
    /// </summary>
    public interface IAddinContractHandler
    {
        Response HandleLogEventCmd(string payload, Action<Response> reportProgress);

        Response HandleLogImmediateEventCmd(string payload, Action<Response> reportProgress);

        Response HandleLogEnforcedEventCmd(string payload, Action<Response> reportProgress);

        Response HandleLogEnforcedAutoTrimPiiEventCmd(string payload, Action<Response> reportProgress);

        Response HandleLogEnforcedFullPackageEventCmd(string payload, Action<Response> reportProgress);

        Response HandleLogCompoundEventCmd(string payload, Action<Response> reportProgress);

        Response HandleActiveUploadingCmd();

        Response HandleGetMetricsSettingsCmd(string payload, Action<Response> reportProgress);
    }
}
