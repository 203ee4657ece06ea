namespace ValdeRel.Models
{
    /// <summary>
    /// 文件抽压缩提取实体类
    /// </summary>
    public class FileExtractDto
    {
        /// <summary>
        /// 源文件路径
        /// </summary>
        public string SourcePath { set; get; }
        /// <summary>
        /// 目标文件
        /// </summary>
        public string TargetPath { set; get; }
        /// <summary>
        /// 是否自动删除源文件，默认true
        /// </summary>
        public bool AutoRemoveSource { set; get; } = true;
    }
}
