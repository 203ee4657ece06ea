using QUAVAREN.WMD.Models;

namespace QUAVAREN.WMD.prisrv
{
    /// <summary>
    /// One policy command for the priority helper: what was asked (the three levels and the process), the command code
    /// and string sent ("0:name,value,p2", "1:...", "2:name", "3:ALL"), and whether the helper reported success.
    /// </summary>
    public class CommandContextModel
    {
        public int Command { get; set; }
        public string CommandString { get; set; }
        public string ProcessName { get; set; }
        public ProcessInfo ProcessInfo { get; set; }
        public int Priority { get; set; }
        public int TempPriority { get; set; }
        public int ScenePriority { get; set; }
        /// <summary>The priority value (0, 30, 38, 46) the command sets.</summary>
        public int TotalPriority { get; set; }
        public bool IsSuccess { get; set; }
    }
}
