
/*
 * Serves Dolby Voice contract requests through one shared CDolbyFusion RPC connection, which
 * GetConnection creates on first use. HandleCommand routes Get-Capability, Get-Mode and Set-Mode
 * to methods that read the component version or get and set properties over that connection. Each
 * of these methods returns a string payload and falls back to an empty string after logging any
 * exception. StartMonitoring runs on a background task and registers a DolbyVoiceMonitor on the
 * same connection, so property changes are pushed out as events.
 */
using Dolby.Fusion;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace DolbyAccessAddin.ContractHandlers.DolbyVoice
{
    public static class DolbyVoiceResponder
    {
        /// <summary>
        /// Holds the most recent monitoring task; each StartMonitoring call replaces it and
        /// registers a further monitor.
        /// </summary>
        private static Task taskRuning = null;
        private static readonly object _lock = new object();

        private static CDolbyFusion _singleTongConnection;
        public static CDolbyFusion GetConnection()
        {
            //双重校验
            if (_singleTongConnection == null)
            {
                //加锁
                lock (_lock)
                {
                    // The second check inside the lock stops two threads that both saw null from
                    // creating two connections.
                    if (_singleTongConnection == null)
                    {
                        var connection = new CDolbyFusion();
                        // The endpoint is opened before the connection is stored, so if opening
                        // throws, the field stays null and the next call tries again.
                        connection.OpenRPCEndpoint();
                        _singleTongConnection = connection;
                    }
                }
            }
            return _singleTongConnection;
        }
        public static Response HandleCommand(Request request, Action<Response> reportProgress, bool bManualTesting = false)
        {
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Undefined
            };
            // In manual testing mode the property commands are refused with 404 before any
            // connection is made, while Get-Capability still runs.
            if(bManualTesting)
            {
                if(request.Command == "Get-Mode" || request.Command == "Set-Mode")
                {
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    return response;
                }
            }

            switch (request.Command)
            {
                case "Get-Capability":
                    response.Payload = GetCapability();
                    break;
                case "Get-Mode":
                    response.Payload = GetVoiceSettings(request.Payload);
                    break;
                case "Set-Mode":
                    response.Payload = SetVoiceSettings(request.Payload);
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        public static string GetCapability()
        {
            try
            {
                LogUtil.Logger.Info("dolby voice Get Capability");
                int getMajorVer, getMinorVer, getBuildVer, getRevision;
                GetConnection().GetVersionNumber(out getMajorVer, out getMinorVer, out getBuildVer, out getRevision);
                return JsonConvert.SerializeObject(new { PhysicalVersion = $"{getMajorVer}.{getMinorVer}.{getBuildVer}.{getRevision}" });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby voice GetCapability error,message:{ex.Message}");
            }
            return string.Empty;
        }

        public static string GetVoiceSettings(string payload)
        {
            try
            {
                LogUtil.Logger.Info("dolby voice Get GetVoiceSettings");

                int getMajorVer, getMinorVer, getBuildVer, getRevision;
                CDolbyFusion connect = GetConnection();
                connect.GetVersionNumber(out getMajorVer, out getMinorVer, out getBuildVer, out getRevision);
                
                string payloadrData = string.Empty;
                // Properties are read only from major version 2 onward. An older component yields
                // an empty payload, the same result as an error.
                if (getMajorVer >= 2)
                    payloadrData = connect.GetProperty(payload);

                return payloadrData;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby voice GetVoiceSettings error,message:{ex.Message}");
            }
            return string.Empty;
        }

        public static string SetVoiceSettings(string payload)
        {
            try
            {
                LogUtil.Logger.Info("dolby voice Set SetVoiceSettings");
                // The payload goes to SetProperty unchanged, and its returned string becomes the
                // response payload.
                return GetConnection().SetProperty(payload);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby voice SetVoiceSettings error,message:{ex.Message}");
            }
            return string.Empty;;
        }

        public static void StartMonitoring()
        { 
            taskRuning = Task.Factory.StartNew(() =>
            {
                try
                {
                    LogUtil.Logger.Info("dolby voice StartMonitoring");

                    // GetConnection has already opened the endpoint when it first created the
                    // connection, so the call below opens it a second time on that same
                    // connection.
                    CDolbyFusion connect = GetConnection();
                    // Open RPC Client Endpoint
                    connect.OpenRPCEndpoint();

                    // Register callback with Dolby Client
                    connect.RegisterCallback(new DolbyVoiceMonitor());
                    LogUtil.Logger.Error($"dolby voice StartMonitoring error,mornitor exist...");
                }
                catch (Exception ex)
                {
                    // Failures are only logged inside the task; StartMonitoring itself returns as
                    // soon as the task is started.
                    LogUtil.Logger.Error($"dolby voice StartMonitoring error,message:{ex.Message}");
                }
            });
        }
    }
}
