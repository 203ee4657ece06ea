/*
 * Routes a Request to a handler by looking up its Contract and then its Command in a two-level
 * table built once in the constructor. The Vantage.Telemetry commands go to the
 * IAddinContractHandler passed in, and the two MetricPreferences commands go to the static
 * MetricsPreferenceResponder methods. An unknown pair yields a 404 END response, and any exception
 * thrown by a handler becomes a response carrying its HResult and message.
 */
using System;
using System.Collections.Generic;
using Common.ContractHandlers;
using Evritra.VantageService.Utilities.Contract;

namespace Common.Entry
{
    public class RequestDispatcher
    {
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
        private readonly Dictionary<string, Dictionary<string, CommandHandler>> _contractHandlerMap;
        private readonly IAddinContractHandler _contractHandler;

        public RequestDispatcher(IAddinContractHandler contractHandler)
        {
            _contractHandler = contractHandler;
            // Keys use the default ordinal, case-sensitive string comparison, so "logevent" does
            // not match "LogEvent". LogPrioritizedEvent is routed to the immediate-event handler
            // and LogCompositedEvent to the batch handler. ActiveUploading is wrapped in a lambda
            // that drops the payload, because its handler takes no arguments.
            _contractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {"Vantage.Telemetry",
                    new Dictionary<string, CommandHandler>
                    {
                        {"LogEvent", new CommandHandler(contractHandler.HandleLogEventCmd) },
                        {"LogEnforcedEvent", new CommandHandler( contractHandler.HandleLogEnforcedEventCmd) },
                        {"LogEnforcedAutoTrimPiiEvent", new CommandHandler ( contractHandler.HandleLogEnforcedAutoTrimPiiEventCmd ) },
                        {"LogEnforcedFullPackageEvent", new CommandHandler ( contractHandler.HandleLogEnforcedFullPackageEventCmd ) },
                        {"LogPrioritizedEvent", new CommandHandler( contractHandler.HandleLogImmediateEventCmd) },
                        {"ActiveUploading",(string payload, Action<Response> response) => contractHandler.HandleActiveUploadingCmd() },
                        {"Get-MetricsSettings", new CommandHandler( contractHandler.HandleGetMetricsSettingsCmd) },
                        {"LogCompositedEvent", new CommandHandler(contractHandler.HandleLogCompoundEventCmd) }
                    }
                },                    
                {
                    "MetricPreferences",
                    new Dictionary<string, CommandHandler>
                    {
                        {"Get-AppMetricCollectionSetting", Common.ContractHandlers.MetricsPreferenceResponder.GetAppMetricsSetting},
                        {"Set-AppMetricCollectionSettings", Common.ContractHandlers.MetricsPreferenceResponder.SetAppMetricsSetting}
                    }
                }
            };
        }

        #region interface methods

        public Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // A null Contract or Command makes ContainsKey throw, and the catch then turns
                // that into an error response instead of a 404.
                if (_contractHandlerMap.ContainsKey(req.Contract) && _contractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return _contractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }
                return new Response
                {
                    ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.END
                };
            }
            catch (Exception ex)
            {
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
        #endregion
    }
}
