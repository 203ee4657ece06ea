namespace ElbeVo.Interfaces.Models;

/// <summary>
/// 插件请求体
/// </summary>
public class AddinRequestDto
{
    /// <summary>
    /// 插件的tag标签
    /// </summary>
    public string Contract { get; set; }

    /// <summary>
    /// 插件发送的指令
    /// </summary>
    public string Command { get; set; }

    /// <summary>
    /// 发送载体
    /// </summary>
    public string Payload { get; set; }
}
