/*
 * Passes shell operations from plugins straight through to VantageAPI.Instance.Shell, with no
 * added logic.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using ElbeVo.Interfaces.Models;
using GarneVel.InjectionObject;

namespace GarneVel.Services;

internal class VantageApiService:IVantageApiService
{
    public void ExitProgram()
    {
        VantageAPI.Instance.Shell.ExitProgram();
    }

    public void AddEventListener(string eventName, object callback)
    {
        VantageAPI.Instance.Shell.AddEventListener(eventName, callback);
    }

    public void RemoveEventListener(string eventName, object callback)
    {
        VantageAPI.Instance.Shell.RemoveEventListener(eventName, callback);
    }

    public void ActiveNewPopWindow(string winName)
    {
        VantageAPI.Instance.Shell.ActiveNewPopWindow(winName);
    }

    public void SwitchTheme(int iThemeMode)
    {
        // The integer is cast directly to ThemeMode and stored as the user-preferred theme.
        VantageAPI.Instance.Shell.UserPreferTheme = (ThemeMode)iThemeMode;
    }
}
