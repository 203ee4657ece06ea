using System;
using System.Collections.Generic;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using static Tvsu.Logic.ProgressThread;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Runs the install of a Do-DownloadAndInstallUpdates request once its prefetch session is done, hands the
    /// outcome to the caller as an intermediate reply, then runs what the caller added (ExecuteMore).
    /// </summary>
    public class PrefetchSessionWaiter
    {
        private readonly uint _sessionId;
        private readonly AddinMain _app;
        private readonly List<string> _parameters;
        private readonly Action<PrefetchSessionResult> _report;

        public PrefetchSessionWaiter(uint sessionId, AddinMain app, List<string> parameters, Action<PrefetchSessionResult> report)
        {
            _sessionId = sessionId;
            _app = app;
            _parameters = parameters;
            _report = report;
        }

        public Action ExecuteMore { get; set; }

        public PrefetchSessionResult Result { get; } = new PrefetchSessionResult();

        /// <summary>Installs (with <paramref name="inProcessCmd"/> added to the engine's switches when given) and reports.</summary>
        public void CheckAndWaitForResult(string inProcessCmd = null)
        {
            var parameters = new List<string>(_parameters);
            if (!string.IsNullOrEmpty(inProcessCmd))
            {
                parameters.Add(inProcessCmd);
            }

            Logger.Info($"PrefetchSessionWaiter {_sessionId}: install starts");
            var status = _app.CallProgram_DownloadAndInstallUpdatesHandleResult(parameters);
            var succeeded = status == ThreadStatus.FINISHED || status == ThreadStatus.Success;
            Result.intermediateEvent.Value.EngineResult = new EngineResult
            {
                Status = succeeded ? "Success" : "Failure",
                Error = new Error { ErrorCode = succeeded ? 0 : 1, ErrorMessage = succeeded ? string.Empty : status.ToString() },
            };
            _report?.Invoke(Result);
            ExecuteMore?.Invoke();
        }
    }

    /// <summary>The outcome of a waited install, as the intermediate reply carries it.</summary>
    public class PrefetchSessionResult
    {
        public readonly Lazy<DownloadAndInstallResponse.DetailedResult> intermediateEvent =
            new Lazy<DownloadAndInstallResponse.DetailedResult>(() => new DownloadAndInstallResponse.DetailedResult());

        public Response toResponse() => new DownloadAndInstallResponse("Intermediate") { Result = intermediateEvent.Value };
    }
}
