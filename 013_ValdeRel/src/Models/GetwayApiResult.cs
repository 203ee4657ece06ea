/*
 * Generic gateway reply with a numeric code, success flag and typed payload.
 */
namespace ValdeRel.Models
{
    /// <summary>
    /// 网关请求响应结果
    /// </summary>
    public class GetwayApiResult<T>
    {
        public int Code { get; set; }
        public bool Success { get; set; }

        public T Data { get; set; }

    }
}
