/*
 * Numeric error codes stored in Response.ErrorCode, from Success 0 to Unknown 3.
 */
namespace ThinkSmartSenseAddin.PayloadTypes
{
    public enum ErrorCodeType
    {
        Success = 0,
        NoCapability = 1,
        InvalidOption = 2,
        Unknown = 3
    };
}
