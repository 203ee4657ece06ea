/*
 * Handles one RPC request from a client process. HandleRequest parses the JSON and looks up which
 * add-in owns the contract. If an allowed add-in owns it, the request goes to that add-in's host.
 * When no add-in owns the contract, no host exists or the add-in answers 404, the request falls
 * back to the contracts the service handles itself. The progress and heartbeat callbacks given to
 * handlers pass through to RpcServer. They read _request, which HandleRequest sets, so an instance
 * serves one request at a time.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using GarneVel;
    using GarneVel.RpcCommon;
    using Evritra.VantageService.Addin;
    using Evritra.VantageService.ContractHandler.DependencyHandler;
    using Evritra.VantageService.ContractHandler.DeviceFilter;
    using Evritra.VantageService.ContractHandler.EventPump;
    using Evritra.VantageService.Subscription;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using AddinEnvironmentHandler = ContractHandler.AddinEnvironment.AddinEnvironmentHandler;
    using DeviceInfoResponder = ContractHandler.DeviceInfo.DeviceInfoResponder;

    internal class MessageDispatcher : IDisposable
    {
        private readonly uint _requestPid;

        /// <summary>
        /// This event is shared with the service; once it is set, every later HeartBeat reports
        /// CancellationPending, whatever RpcServer returned.
        /// </summary>
        private readonly ManualResetEventSlim _requestCancelEvent;

        private Request _request;

        public MessageDispatcher(ManualResetEventSlim manualResetEvent, uint requestPid)
        {
            _requestCancelEvent = manualResetEvent;
            _requestPid = requestPid;
        }

        public RpcCallbackResult HeartBeat()
        {
            // CancellationPending is the default, so a failing RpcServer call makes the handler
            // see a cancellation rather than an exception.
            var result = RpcCallbackResult.CancellationPending;
            try
            {
                result = RpcServer.MakeHeartBeat();
                LogUtil.Logger.Debug()?.Invoke(_request?.Id + " Invoked HeartBeat");

                // A zero timeout only polls the event without blocking the heartbeat.
                if (_requestCancelEvent.Wait(millisecondsTimeout: 0))
                {
                    result = RpcCallbackResult.CancellationPending;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("ReportProgress Failed, message:" + ex.Message);
            }

            return result;
        }

        public bool HandleRequest(string request, HashSet<string> allowedAddins, out string response)
        {
            var timer = Stopwatch.StartNew();
            response = null;
            try
            {
                _request = Request.FromJson(request);
                _request.CallerPid = _requestPid;
                // Only this command is rewritten, giving the contract
                // "SystemUtilities.Registry-Get-KeyChildren", so it is looked up as its own
                // contract in the add-in lookup and in the service switch.
                if (_request.Contract.Equals("SystemUtilities.Registry") && _request.Command.Equals("Get-KeyChildren"))
                {
                    _request.Contract += "-" + _request.Command;
                }

                LogUtil.Logger.Debug()?.Invoke("Request Received: " + JsonUtil.Prettify(_request.ToJson()));
                Response res = null;
                var addinName = SubscriptionManager.GetAddinNameByContract(_request.Contract);
                if (addinName != null)
                {
                    res = HandleContractWithAddin(allowedAddins, addinName);
                }

                // The 404 note only affects logging; the actual fallback decision is made just
                // below.
                var message404 = res?.ErrorCode == 404 ? ", 404 from " + addinName + ", will forward to Imc now!" : string.Empty;
                LogUtil.Logger.Debug()?.Invoke("response from Addin for " + _request.Id + " is " +
                                               JsonUtil.Prettify(res?.ToJson()) + " " + message404);
                // res is null when no add-in owns the contract or no host exists for it; both
                // cases, and an add-in's 404, go to the service's own handlers.
                if (res == null || res.ErrorCode == 404)
                {
                    res = HandleContractWithService();
                }

                // The service switch's default case always gives a response, but a handler may
                // return null, which leaves response null.
                if (res != null)
                {
                    res.SetPerformanceData("service", timer.ElapsedMilliseconds.ToString());
                    response = res.ToJson();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(_request?.Id ?? string.Empty);
                LogUtil.Logger.Warn(e.Message ?? string.Empty);
                // Any failure, including the NotSupportedException thrown for telemetry, becomes a
                // final response whose error code is the exception's HResult, with the inner
                // exception's message preferred when there is one.
                var newQp = new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.InnerException == null ? e.Message : e.InnerException.Message,
                    Payload = null,
                    Type = ResponseType.Final
                };
                response = newQp.ToJson();
            }

            timer.Stop();
            LogUtil.Logger.Info()?.Invoke($"{_request?.Id} time cost {timer.ElapsedMilliseconds} ms" + "，Response: " +
                                          (LogUtil.Logger.Debug() == null ? null : JsonUtil.Prettify(response)));
            // Always true, because errors travel inside the response JSON rather than through the
            // return value.
            return true;
        }

        public void Dispose()
        {
        }

        private Response HandleContractWithAddin(HashSet<string> allowedAddins, string addinName)
        {
            // A null set means the caller is not restricted; otherwise an add-in outside the set
            // gets a 403, which is not retried by the service fallback.
            if (allowedAddins != null && !allowedAddins.Contains(addinName))
            {
                return new Response
                {
                    ErrorCode = 403,
                    ErrorDesc = $"The process {_request.CallerPid} is calling a not allowed addin! AllowedAddins: {string.Join(", ", allowedAddins)}",
                    Type = ResponseType.Final
                };
            }

            var addinHost = AddinHostManager.GetByAddinName(addinName);
            // A missing host gives null here, which HandleRequest treats like an unowned contract.
            return addinHost?.ForwardRequest(_request, ReportProgress, HeartBeat);
        }

        private Response HandleContractWithService()
        {
            switch (_request.Contract)
            {
                case "AddinEnvironment":
                    return AddinEnvironmentHandler.Handle(_request);

                case "Vantage.Telemetry":
                    // The exception is caught in HandleRequest and turned into an error response.
                    throw new NotSupportedException("TelemetryAddinMissing");
                case "Utilities.DeviceFilter":
                    return DeviceFilterResponder.HandleContract(_request.Command, _request.Payload);

                case "VantageService.DeviceInfo":
                    return DeviceInfoResponder.HandleCommand(_request.Command, _request.Payload, ReportProgress);
                case "Dependency":
                    return DependencyContractResponder.HandleContract(_request.Command, _request.Payload, _requestPid);

                case "GarneVel.EventHub":
                    return EventResponder.HandleCommand(_request.Command, _request.Payload, _requestPid, HeartBeat);

                default:
                    // This 404 sets no Type, unlike the 403 and exception responses, which are
                    // marked Final.
                    return new Response
                    {
                        ErrorCode = 404,
                        ErrorDesc = $"Cannot find the Addin to handle the contract {_request.Contract}-{_request.Command}"
                    };
            }
        }

        private RpcCallbackResult ReportProgress(string data)
        {
            // As in HeartBeat, a failed call reports CancellationPending to the handler.
            var result = RpcCallbackResult.CancellationPending;
            try
            {
                result = RpcServer.ReportProgress(data);
                LogUtil.Logger.Debug()?.Invoke(_request?.Id + " Invoked Callback: " + JsonUtil.Prettify(data));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(_request?.Id + " ReportProgress Failed, message:" + ex.Message);
            }

            return result;
        }
    }
}
