/*
 * Pairs a numeric error code with its message text.
 */
namespace QUAVAREN.WMD.Models
{
    public class ErrorMsg
    {
        public int Code { get; set; }
        public string Msg { get; set; }
    }
}
