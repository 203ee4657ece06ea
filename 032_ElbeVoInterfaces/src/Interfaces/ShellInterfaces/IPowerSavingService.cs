using System;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;


/// <summary>
/// Handlers receive the new state, so they need not read IsPowerSavingMode again.
/// </summary>
public interface IPowerSavingService
{
    /// <summary>
    /// 省电模式触发事件, bool参数 传true代表省电模式开启, false代表省电模式关闭
    /// </summary>
    event Action<bool> OnPowerSavingModeChanged;

    /// <summary>
    /// 省电模式当前状态, true代表省电模式开启, false代表省电模式关闭
    /// </summary>
    bool IsPowerSavingMode { get; }
}
