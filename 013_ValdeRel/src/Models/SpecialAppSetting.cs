namespace ValdeRel.Models
{
    /// <summary>
    /// 特殊App特殊配置
    /// </summary>
    public class SpecialAppSetting
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { set; get; }
        /// <summary>
        /// 注册表中卸载路径
        /// </summary>
        public string UninstallPathKey { set; get; }
        /// <summary>
        /// 可执行文件名
        /// </summary>
        public string ExeName { set; get; }
        /// <summary>
        /// 重命名
        /// </summary>
        public string Rename { set; get; }
        /// <summary>
        /// 根据文件存在
        /// </summary>
        public bool FileExistsInstalled { set; get; }
    }


}
