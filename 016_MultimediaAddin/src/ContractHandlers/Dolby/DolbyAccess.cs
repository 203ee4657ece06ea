using System;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby;
using MultimediaAddin.ContractHandlers.Dolby.DolbyAudio;
using MultimediaAddin.PayloadTypes;
using MultimediaAddin.PayloadTypes.Dolby;
using Newtonsoft.Json;

namespace MultimediaAddin.ContractHandlers.Dolby
{
    /// <summary>
    /// The audio profile (Dolby) agent behind SystemManagement.AudioProfile: capability, state and set through
    /// DolbyControl, a change watch on the installed engine, the companion app's connection heartbeat, and the
    /// restore of the defaults when the app goes away.
    /// </summary>
    public class DolbyAccess
    {
        private static readonly Lazy<DolbyAccess> _instance = new Lazy<DolbyAccess>(() => new DolbyAccess());

        private static int _connectionStatus = -1;

        private static readonly object _lockConnection = new object();

        public static DolbyAccess GetInstance() => _instance.Value;

        public Response GetCapability(string payload, Action<Response> reportProgress) =>
            DolbyControl.Instance.GetCapability(payload, reportProgress);

        public Response GetAudioProfileState(string payload, Action<Response> reportProgress) =>
            DolbyControl.Instance.GetAudioProfileStateSelect(payload, reportProgress);

        public Response SetAudioProfileState(string payload, Action<Response> reportProgress) =>
            DolbyControl.Instance.SetAudioProfileStateSelect(payload, reportProgress);

        /// <summary>
        /// Long-poll: reports the state as a progress reply on each engine change until Duration (default 3
        /// minutes, e.g. "00:01:30") ends, then answers an empty payload.
        /// </summary>
        public Response GetAudioProfileStateChange(string payload, Action<Response> reportProgress)
        {
            var duration = TimeSpan.FromMinutes(3);
            var request = string.IsNullOrEmpty(payload) ? null : JsonConvert.DeserializeObject<DolbySettingsRequest>(payload);
            var durationSetting = request?.SettingList.FirstOrDefault()?.Setting.Find(s => s.Key == "Duration");
            if (durationSetting != null)
            {
                TimeSpan.TryParse(durationSetting.Value, out duration);
            }

            using (var notify = new EventWaitHandle(false, EventResetMode.AutoReset))
            using (var timeout = new CancellationTokenSource(duration))
            {
                DolbyEntry.SetNotifyHandle(notify);
                while (WaitHandle.WaitAny(new[] { notify, timeout.Token.WaitHandle }) == 0)
                {
                    var state = GetAudioProfileState(payload, reportProgress);
                    state.Type = ResponseType.Stage;
                    reportProgress?.Invoke(state);
                }

                DolbyEntry.SetNotifyHandle(null);
            }

            return DolbyHelper.GenerateResponse(string.Empty, ResponseType.Final);
        }

        /// <summary>
        /// The capabilities as one flat list, for the heartbeat metrics.
        /// </summary>
        public Response GetCapabilityMetrics(string payload, Action<Response> reportProgress)
        {
            var capabilities = JsonConvert.DeserializeObject<CapabilityResponse>(GetCapability(payload, reportProgress).Payload);
            var metrics = new { CapabilityList = capabilities.CapabilityList.SelectMany(l => l.Capability).ToList() };
            return DolbyHelper.GenerateResponse(JsonConvert.SerializeObject(metrics), ResponseType.Final);
        }

        public Response HandleAppUninstall(string payload, Action<Response> reportProgress)
        {
            AppUninstall();
            return DolbyHelper.GenerateResponse(string.Empty, ResponseType.Final);
        }

        /// <summary>
        /// Restores the defaults: Dolby on, with the first profile the device offers.
        /// </summary>
        public void AppUninstall()
        {
            var capabilities = JsonConvert.DeserializeObject<CapabilityResponse>(GetCapability(string.Empty, null).Payload);
            var profiles = capabilities.CapabilityList.FirstOrDefault()?.Capability.Find(c => c.Key == "AudioProfilesSupported")?.Value;
            var request = new DolbySettingsRequest();
            request.SettingList.Add(new SettingList());
            request.SettingList[0].Setting.Add(new Setting { Key = "IsAudioProfileEnabled", Value = "True" });
            if (!string.IsNullOrEmpty(profiles))
            {
                request.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = profiles.Split(',')[0] });
            }

            LogUtil.Logger.Info("Dolby: restore defaults " + SetAudioProfileState(request.ToJson(), null).Payload);
        }

        public void SetDolbyConnectionFlag(bool isExitUwp)
        {
            lock (_lockConnection)
            {
                _connectionStatus = isExitUwp ? 1 : 0;
            }
        }

        /// <summary>
        /// Heartbeat for the companion app: a progress reply every 5 seconds until the app exits (process
        /// monitor) or the caller cancels; one loop at a time.
        /// </summary>
        public Response GetDolbyConnection(string payload, Action<Response> reportProgress)
        {
            lock (_lockConnection)
            {
                if (_connectionStatus == 0)
                {
                    return DolbyHelper.GenerateResponse("DolbyConnection is already init", ResponseType.Final);
                }

                _connectionStatus = 0;
            }

            var count = 1;
            while (true)
            {
                Thread.Sleep(5000);
                lock (_lockConnection)
                {
                    if (_connectionStatus == 1)
                    {
                        break;
                    }
                }

                try
                {
                    reportProgress?.Invoke(new Response { Type = ResponseType.Stage, Payload = $"Current progress {count++}" });
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            lock (_lockConnection)
            {
                _connectionStatus = -1;
            }

            return DolbyHelper.GenerateResponse($"Final result: {count}", ResponseType.Final);
        }
    }
}
