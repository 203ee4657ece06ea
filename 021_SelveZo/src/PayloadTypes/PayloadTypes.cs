using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace SelveZo.PayloadTypes
{
    /// <summary>
    /// One BIOS I/O switch: its setting name, its value, and whether the user may change it (0 follows the policy,
    /// 1 blocked, 1000 allowed).
    /// </summary>
    public class IOControlItem
    {
        public string ItemName { get; set; }
        public string ItemValue { get; set; }
        public int ItemControl { get; set; }
    }

    public class IOControlRequest : Serialization<IOControlRequest>
    {
        public IOControlItem[] IOControlItems { get; set; }
    }

    public class IOControlResponse : Serialization<IOControlResponse>
    {
        public IOControlItem[] IOControlItems { get; set; }
    }

    public class BiosProcResponse : Serialization<BiosProcResponse>
    {
        public bool Result { get; set; }
    }

    public class BiosSettings : Serialization<BiosSettings>
    {
        public bool CommandStatus { get; set; }
        public bool FnCtrlSwaped { get; set; }
        public bool SuperBoostEnabled { get; set; }
        public bool PasswordState { get; set; }
    }

    public class BiosCapability : Serialization<BiosCapability>
    {
        public bool CommandStatus { get; set; }
        public bool SupportSuperMode { get; set; }
        /// <summary>
        /// The GPU modes the BIOS switches (two bits).
        /// </summary>
        public uint SupportGPUMode { get; set; }
        public bool SupportFnCtrlSwap { get; set; }
    }

    public enum GPUModeStatus
    {
        UnKnown = 0,
        DGPUMode = 1,
        IGPUOnlyMode = 2,
        AutoMode = 3,
    }

    public class GPUModeStatusData : Serialization<GPUModeStatusData>
    {
        public GPUModeStatus IGPUMode { get; set; }
    }

    /// <summary>
    /// A process that uses the discrete GPU.
    /// </summary>
    public class ProcessItem
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
    }

    public class GPUModeSetData : Serialization<GPUModeSetData>
    {
        public bool Result { get; set; }
        public List<ProcessItem> ProcessList { get; set; }
    }

    public class AdvancedGPUCapbilityData : Serialization<AdvancedGPUCapbilityData>
    {
        public int MajorVer { get; set; }
        public int MinorVer { get; set; }
        public List<string> SupportedGPUMode { get; set; } = new List<string>();
    }

    public class AdvancedGPUModeStatusData : Serialization<AdvancedGPUModeStatusData>
    {
        public string GpuMode { get; set; }
    }

    public class AdvancedGPUModeSetResponse : Serialization<AdvancedGPUModeSetResponse>
    {
        public bool Result { get; set; }
    }

    /// <summary>
    /// Whether the discrete-display switch (DDS) prompt can be shown: where the GPU-mode switch is offered.
    /// </summary>
    public class DDSCapbilityData : Serialization<DDSCapbilityData>
    {
        public bool Capability { get; set; } = true;
    }

    public class ShowDDSData : Serialization<ShowDDSData>
    {
        public bool Result { get; set; }
    }
}
