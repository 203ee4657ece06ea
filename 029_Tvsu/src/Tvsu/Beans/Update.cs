using System.Collections.Generic;

namespace Tvsu.Beans
{
    /// <summary>
    /// One update found applicable to this machine: its id, and the devices its driver rules name.
    /// </summary>
    public class Update
    {
        public string Id { get; set; }

        /// <summary>PnP ids of the devices the update's detection rules name.</summary>
        public List<string> PnpIds { get; set; } = new List<string>();

        /// <summary>The update's driver rules (hardware ids with the driver version they bring).</summary>
        public List<DriverElement> DriverElements { get; set; } = new List<DriverElement>();
    }

    /// <summary>
    /// A driver rule of an update's detection: the hardware ids it applies to and the version it installs.
    /// </summary>
    public class DriverElement
    {
        public string[] HardwareID { get; set; }

        public string Version { get; set; }
    }
}
