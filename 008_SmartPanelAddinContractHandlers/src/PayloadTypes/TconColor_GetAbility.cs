using Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartPanelAddin.PayloadTypes
{
    /// <summary>
    /// TCON colour abilities: 1 where the panel offers the mode, else 0; F2003 repeats ability under its feature id.
    /// </summary>
    public class TconColor_GetAbility : Serialization<TconColor_GetAbility>
    {
        public int ability { get; set; }
        public int F2003 { get; set; }
        public uint Gamingvideo { get; set; }
        public uint Webbrowsing { get; set; }
        public uint Photobrowsing { get; set; }
        public uint AutoColor { get; set; }
        public uint Factoryreset { get; set; }
    }
}
