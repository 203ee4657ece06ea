using System;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.Utilities.RpcClients;
using Newtonsoft.Json;

namespace GarneVel.SystemUpdateAddin.Hypothesis
{
    /// <summary>
    /// Whether each companion app's update dialog is cancelled in do-not-disturb, and whether installers time out, from the hypothesis groups the
    /// service's device filter draws for this machine (asked once, on first use; unanswered: false).
    /// </summary>
    public class HypothesisSettings
    {
        private static readonly Lazy<HypothesisSettings> _instance = new Lazy<HypothesisSettings>(() => new HypothesisSettings(new SURpcClient()));

        internal HypothesisSettings(IRpcClient rpcClient)
        {
            try
            {
                var request = new CalcRequest { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = JsonConvert.SerializeObject(new CalcOptions("HypothesisGroups")) };
                var response = JsonConvert.DeserializeObject<Response>(rpcClient.MakeRequest(JsonConvert.SerializeObject(request)));
                var groups = response?.ErrorCode == 0 ? JsonConvert.DeserializeObject<CalcResponse>(response.Payload)?.Result : null;
                CancelUpdateDueToDND = IsTrue(groups?.CancelUpdateDueToDND);
                LE_CancelUpdateDueToDND = IsTrue(groups?.LE_CancelUpdateDueToDND);
                Baiying_CancelUpdateDueToDND = IsTrue(groups?.Baiying_CancelUpdateDueToDND);
                LDO_CancelUpdateDueToDND = IsTrue(groups?.LDO_CancelUpdateDueToDND);
                EnableSystemUpdateTimeoutHandling = IsTrue(groups?.EnableSystemUpdateTimeoutHandling);
            }
            catch (Exception e)
            {
                Logger.Warn("HypothesisSettings: " + e.Message);
            }
        }

        public static HypothesisSettings GetInstance() => _instance.Value;

        public bool CancelUpdateDueToDND { get; }

        public bool LE_CancelUpdateDueToDND { get; }

        public bool Baiying_CancelUpdateDueToDND { get; }

        public bool LDO_CancelUpdateDueToDND { get; }

        /// <summary>Whether installers of packages that need no immediate restart are stopped after a timeout.</summary>
        public bool EnableSystemUpdateTimeoutHandling { get; }

        private static bool IsTrue(string value) => bool.TryParse(value, out var b) && b;
    }
}
