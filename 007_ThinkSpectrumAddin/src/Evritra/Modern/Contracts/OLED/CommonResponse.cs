namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// The display core's answer to a change: one of the NordeVo.PayloadTypes.CommonErrorCode texts.
    /// </summary>
    public class CommonResponse
    {
        public string ErrorCode { get; set; }
    }
}
