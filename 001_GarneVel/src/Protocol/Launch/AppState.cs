/*
 * Data contract that LaunchManager writes to AppState.xml. It holds the last run's time string and
 * version string under fixed element names, with an empty XML namespace.
 */
using System.Runtime.Serialization;


namespace GarneVel.Protocol.Launch
{
    [DataContract(Namespace = "", Name = "AppState")]
    public sealed class AppState
    {
        [DataMember(Name = "DateOfLastRun")]
        public string DateOfLastRun { get; set; }
        [DataMember(Name = "LastRunVersion")]
        public string LastRunVersion { get; set; }
    }
}
