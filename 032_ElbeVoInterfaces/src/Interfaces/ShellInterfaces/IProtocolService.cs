using System;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

/// <summary>
/// A settable delegate, not an event, so assigning it replaces any earlier handler.
/// </summary>
public interface IProtocolService
{
    /// <summary>
    /// 接收到协议后触发事件，event参数是协议的Uri 
    /// </summary>
    Action<Uri> OnProtocolReceived { get; set; }
}
