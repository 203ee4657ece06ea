using Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartPanelAddin.PayloadTypes
{
    /// <summary>
    /// Smart attention state: Status "1" off, "2" on; Delay in seconds (5-60); Available 1 where the plugin can serve it.
    /// </summary>
    public class AttentionResponse : Serialization<AttentionResponse>
    {
        public string Status { get; set; }
        public short Delay { get; set; }
        public short Available { get; set; }
    }

    public class AttentionStatusResponse : Serialization<AttentionStatusResponse>
    {
        public string Status { get; set; }
    }

    public class AttentionDelayResponse : Serialization<AttentionDelayResponse>
    {
        public string Delay { get; set; }
    }

    /// <summary>
    /// Commands to the attention plugin: {"Steps":{"Status":2}} and {"Steps":{"Delay":10}}.
    /// </summary>
    public class AttentionStatusCmd : Serialization<AttentionStatusCmd>
    {
        public AttentionStatusCmdCell Steps { get; set; }
    }

    public class AttentionStatusCmdCell
    {
        public short Status { get; set; }
    }

    public class AttentionDelayCmd : Serialization<AttentionDelayCmd>
    {
        public AttentionDelayCmdCell Steps { get; set; }
    }

    public class AttentionDelayCmdCell
    {
        public short Delay { get; set; }
    }
}
