/*
 * Generic result wrappers: BaiyingResult models a platform reply with code, message and timestamp,
 * DataResult is a plain success, data and message result, and DataResultEx extends it with a code
 * and a percentage.
 */
namespace ValdeRel.Models
{
    /// <summary>
    /// 百应平台API响应结果
    /// </summary>
    public class BaiyingResult<T>
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public long Timestamp { get; set; }

        public bool Success { get; set; }
        public T Data { get; set; }
    }

    public class DataResult<T>
    {
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        public bool Success { get; set; } = false;
        public T Data { get; set; }
        public string Message { get; set; }
    }
    public class DataResultEx<T> : DataResult<T>
    {
        public int Code { set; get; }
        /// <summary>
        /// 进度或处理结果百分比
        /// </summary>
        public int Percentage { set; get; } = 0;
    }
}
