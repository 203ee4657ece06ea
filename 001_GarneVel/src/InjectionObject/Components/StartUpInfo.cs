/*
 * Collects raw startup timestamps that the host assigns during launch, along with launch details
 * such as toast name, parameters and launch type. ShellPerformanceInfo converts these timestamps
 * into offsets from AppStartTime plus two phase durations and returns them as JSON. The units are
 * whatever unit the host assigns.
 */
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class StartUpInfo
    {
        /// <summary>
        /// Baseline for every offset in ShellPerformanceInfo. If it is left at 0, the offsets equal
        /// the raw timestamps.
        /// </summary>
        public long AppStartTime { get; set; }

        public long CertpinTime { get; set; }

        public long DomloadedTime { get; set; }

        public long NavigationStartingTime { get; set; }

        public string ToastMsgName { get; set; }

        public string LaunchParms { get; set; }

        public string LaunchType { get; set; }

        public long StartCheckDependencyTime { get; set; }

        public long EndCheckDependencyTime { get; set; }

        public long StartWv2InitTime { get; set; }

        public long EndWv2InitTime { get; set; }

        /// <summary>
        /// Raw timestamp; it shares its name with the ShellPerformance offset computed from it.
        /// </summary>
        public long Wv2NaviTime { get; set; }

        public long CompleteNaviTime { get; set; }

        /// <summary>
        /// The JsonProperty names fix the output keys, and ToJson comes from the Serialization
        /// base.
        /// </summary>
        internal class ShellPerformance : Serialization<ShellPerformance>
        {
            [JsonProperty("CheckDependencyTime")]
            public long CheckDependencyTime { get; set; }

            [JsonProperty("CheckDependencyDuration")]
            public long CheckDependencyDuration { get; set; }

            [JsonProperty("Wv2InitTime")]
            public long Wv2InitTime { get; set; }

            [JsonProperty("Wv2InitDuration")]
            public long Wv2InitDuration { get; set; }

            [JsonProperty("Wv2NaviTime")]
            public long Wv2NaviTime { get; set; }

            [JsonProperty("NaviCompleteTime")]
            public long NaviCompleteTime { get; set; }
        }

        public string ShellPerformanceInfo
        {
            get
            {
                // For example, with AppStartTime 1000, StartCheckDependencyTime 1200 and
                // EndCheckDependencyTime 1500, the offset is 200 and the duration 300. Any
                // timestamp left at 0 produces a negative offset, such as -1000.
                var shellPerformance = new ShellPerformance()
                {
                    CheckDependencyTime = this.StartCheckDependencyTime - this.AppStartTime,
                    CheckDependencyDuration = this.EndCheckDependencyTime - this.StartCheckDependencyTime,
                    Wv2InitTime = this.StartWv2InitTime - this.AppStartTime,
                    Wv2InitDuration = this.EndWv2InitTime - this.StartWv2InitTime,
                    Wv2NaviTime = this.Wv2NaviTime - this.AppStartTime,
                    NaviCompleteTime = this.CompleteNaviTime - this.AppStartTime
                };
                return shellPerformance.ToJson();
            }
        }
    }
}
