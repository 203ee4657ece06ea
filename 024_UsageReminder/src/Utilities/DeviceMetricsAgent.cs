/*
 * Reads and changes the device-metrics collection setting for one fixed app ID, using contract
 * requests sent through BrokerRequestAgent. Each method serializes an app object into a
 * ContractRequest and sends it with a 30-second cancellation token. It then awaits the nested
 * response-retrieval task and reads the contract response. A missing task, a missing response or
 * blank data all yield false. IsDeviceMetricsSupported treats a reported state of On or Off as
 * support, and callers can pass the same StateOn or StateOff strings to
 * SetDeviceMetricsStateAsync.
 */
using Evritra.Modern.CoreTypes.Contracts.MetricPreferences;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Serializer = Evritra.Modern.Utilities.Services.Serializer;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UsageReminder.Utilities
{
    public class DeviceMetricsAgent
    {
        private const string AppId = "com.evritra.LDI";
        private const string Language = "en";
        /// <summary>
        /// These are public, static and writable. They are the values IsDeviceMetricsSupported
        /// compares against and the values callers can pass as the new state.
        /// </summary>
        public static string StateOn = "On";
        public static string StateOff = "Off";

        /// <summary>
        /// Check if the device metrics is supported by this system.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsDeviceMetricsSupported()
        {
            var parameter = new AppIdentifier { App = new App { ID = AppId }, Lang = Language };
            var request = new ContractRequest
            {
                Name = MetricContractConstants.Get.ContractName,
                Command = new ContractCommandRequest
                {
                    Name = MetricContractConstants.Get.CommandNameGetAppMetricCollectionSetting,
                    RequestType = String.Empty,
                    Parameter = Serializer.Serialize(parameter)
                }
            };

            // The 30-second token is passed to MakeRequestAsync. The source is disposed when this
            // block ends, after the response has been awaited.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var task = await new BrokerRequestAgent().MakeRequestAsync(request, null, cts.Token);

                if (task != null)
                {
                    // Each null-conditional step turns a missing result, task or contract response
                    // into null, which then falls through to the final false.
                    var response = (await task.ResponseRetreivalTask)?.Task?.ContractResponse;
                    // DataType must be present and Data must be non-blank. An empty payload is
                    // treated the same as getting no answer.
                    if (response?.Response != null && response.Response.DataType != null && !String.IsNullOrWhiteSpace(response.Response.Data))
                    {
                        var appMetricCollectionResponse = Serializer.Deserialize<AppMetricCollectionResponse>(response.Response.Data);
                        // A payload that parses but has no App is logged with its raw data and
                        // reported as unsupported.
                        if (appMetricCollectionResponse?.App == null)
                        {
                            Logger.Log(Logger.Level.Info, "IsDeviceMetricsSupported: Invalid parameter. " + response.Response.Data);
                            return false;
                        }
                        // Either state means the setting exists on this machine, so support is
                        // true whether collection is on or off. For example, "off" also returns
                        // true because case is ignored, while any other value, such as an empty
                        // string, returns false.
                        if (appMetricCollectionResponse.App.MetricCollectionState.Equals(StateOn, StringComparison.OrdinalIgnoreCase) ||
                            appMetricCollectionResponse.App.MetricCollectionState.Equals(StateOff, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Log(Logger.Level.Info, "Device metrics is available for this system.");
                            return true;
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Info, "Device metrics is not available for this system.");
                            return false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Set new state for device metrics setting
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public async Task<bool> SetDeviceMetricsStateAsync(string state)
        {
            var parameter = new AppMetricCollectionSettingRequest { App = new App { ID = AppId, MetricCollectionState = state }, Lang = Language };
            var request = new ContractRequest
            {
                Name = MetricContractConstants.Get.ContractName,
                Command = new ContractCommandRequest
                {
                    Name = MetricContractConstants.Get.CommandNameSetAppMetricCollectionSettings,
                    RequestType = String.Empty,
                    Parameter = Serializer.Serialize(parameter)
                }
            };

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var task = await new BrokerRequestAgent().MakeRequestAsync(request, null, cts.Token);

                if (task != null)
                {
                    var response = (await task.ResponseRetreivalTask)?.Task?.ContractResponse;
                    // Success only means a non-blank reply came back. The reply is logged but not
                    // inspected, so any non-blank reply returns true.
                    if (response?.Response != null && response.Response.DataType != null && !String.IsNullOrWhiteSpace(response.Response.Data))
                    {
                        Logger.Log(Logger.Level.Info, "SetDeviceMetricsStateAsync: Send SetAppMetricCollectionSettings request succeed. Response: " + response.Response.Data);
                        return true;
                    }
                }
            }

            // Reached when there was no task, no contract response, or blank data.
            Logger.Log(Logger.Level.Info, "SetDeviceMetricsStateAsync failed.");
            return false;
        }
    }
}
