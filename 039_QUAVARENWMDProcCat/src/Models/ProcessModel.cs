namespace QUAVAREN.WMD.ProcCat.Models
{
    /// <summary>
    /// 进程数据模型类
    /// </summary>
    public class ProcessModel
    {
        /// <summary>
        /// 进程名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 进程分类ID
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// 识别优先级（数值越小优先级越高）
        /// </summary>
        public int Priority { get; set; }
    }
}
