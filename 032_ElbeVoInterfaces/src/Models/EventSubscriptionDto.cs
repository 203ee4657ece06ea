namespace ElbeVo.Interfaces.Models;

/// <summary>
/// 事件回调dto
/// </summary>
public class EventSubscriptionDto
{
    /// <summary>
    /// 回调名称
    /// </summary>
    public string Name { get; set; } 
}
