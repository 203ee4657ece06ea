namespace ElbeVo.Interfaces.Models;

/// <summary>
/// 对象初始化实体类
/// </summary>
public class VantageActivationArgsDto
{
    /// <summary>
    /// 发送参数
    /// </summary>
    public string Arguments { get; set; }
}
