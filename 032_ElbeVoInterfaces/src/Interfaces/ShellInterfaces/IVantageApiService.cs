/*
 * Host API for exiting, adding and removing named event listeners, activating pop-up windows and
 * switching theme by an integer mode.
 */
using ElbeVo.Interfaces.AopUtils;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IVantageApiService
{
    void ExitProgram();

    [Aop(true, false, true, true)] void AddEventListener(string eventName, object callback);

    [Aop(true, false, true, true)] void RemoveEventListener(string eventName, object callback);

    [Aop()] void ActiveNewPopWindow(string winName);

    [Aop()] void SwitchTheme(int iThemeMode);
}
