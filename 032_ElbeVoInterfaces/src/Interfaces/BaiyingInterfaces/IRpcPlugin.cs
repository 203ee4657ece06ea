/*
 * Callback a plugin implements to receive event notifications as EventResponseDto payloads.
 */
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;

public interface IRpcPlugin
{
    /// <summary>
    /// 监听事件回调
    /// </summary>
    void EventListenerChange(EventResponseDto payLoad);
}
