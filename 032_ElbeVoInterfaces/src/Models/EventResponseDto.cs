/*
 * Event notification payload holding the event name, its argument string and a list of hash
 * strings.
 */
using System.Collections.Generic;

namespace ElbeVo.Interfaces.Models;

/// <summary>
/// 下载事件返回对象
/// </summary>
public class EventResponseDto
{
    public string Name { get; set; }
    public string EventArgs { get; set; }
    public List<string> EventHashes { get; set; }
}
