using System.Runtime.Serialization;

namespace GarneVel.Features.Metrics.Models
{
    /// <summary>
    /// The installation info during GarneVel auto-installation triggered by LBA
    /// </summary>
    internal class SvcInstallationMetric
    {
        /// <summary>
        /// installation result
        /// </summary>
        [DataMember(Name = "install_status")]
        public string InstallStatus { get; set; }

        /// <summary>
        /// original version number
        /// </summary>
        [DataMember(Name = "origin_version")]
        public string OriginVersion { get; set; }

        /// <summary>
        ///  target version number
        /// </summary>
        [DataMember(Name = "target_version")]
        public string TargetVersion { get; set; }

        /// <summary>
        /// installation start time
        /// </summary>
        [DataMember(Name = "s_time")]
        public string StartTime { get; set; }

        /// <summary>
        /// installation stop time
        /// </summary>
        [DataMember(Name = "e_time")]
        public string EndTime { get; set; }

        /// <summary>
        /// Installation result message
        /// </summary>
        [DataMember(Name = "install_result_message")]
        public string Message { get; set; }

        /// <summary>
        /// last installation step when exception happened
        /// </summary>
        [DataMember(Name = "last_step")]
        public string LastStep { get; set; }

        /// <summary>
        /// the type of exception 
        /// </summary>
        [DataMember(Name = "exception_type")]
        public string ExceptionType { get; set; }

        /// <summary>
        ///  the call stack of exception
        /// </summary>
        [DataMember(Name = "exception_stack")]
        public string ExceptionStack { get; set; }

        /// <summary>
        /// the message of exception
        /// </summary>
        [DataMember(Name = "exception_message")]
        public string ExceptionMessage { get; set; }

    }
}
