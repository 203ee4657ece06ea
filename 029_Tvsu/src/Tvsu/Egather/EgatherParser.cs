namespace Tvsu.Egather
{
    /// <summary>
    /// The machine facts gathered for update detection.
    /// </summary>
    public class EgatherParser
    {
        /// <summary>
        /// One device of this machine: its hardware ids and the version of its installed driver.
        /// </summary>
        public class DeviceInformation
        {
            public string[] HardwareIds { get; set; }

            public string DriverVersion { get; set; }
        }
    }
}
