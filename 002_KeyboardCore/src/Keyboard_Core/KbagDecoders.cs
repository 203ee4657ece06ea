namespace Keyboard_Core
{
    /// <summary>
    /// Decodes the word returned by the get-keyboard-backlight-control IOCTL (0x998): the current level in
    /// bits 0-3 (the MLCG level codes), the maximum level in bits 8-11, software control in bit 16 and
    /// presence in bit 17.
    /// </summary>
    public class KBAGRESULT
    {
        public KBAGRESULT(uint rawdata)
        {
            CurrentBacklightLevel = rawdata & 0x0F;
            MaximumLevel = (rawdata & 0xF00) >> 8;
            IsSoftwareControllable = (rawdata & 0x10000) >> 16;
            IsExist = (rawdata & 0x20000) >> 17;
        }

        public uint CurrentBacklightLevel { get; set; }

        public uint MaximumLevel { get; set; }

        public uint IsSoftwareControllable { get; set; }

        public uint IsExist { get; set; }
    }

    /// <summary>
    /// Argument of the set-keyboard-backlight-control IOCTL (0x999): the requested level in bits 0-3.
    /// </summary>
    public class KBAS_ARG
    {
        public uint RequestLevel { get; set; }

        public uint Arg
        {
            get
            {
                return RequestLevel & 0x0F;
            }
        }
    }
}
