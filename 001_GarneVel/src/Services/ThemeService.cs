/*
 * Adapts the shell's ThemeManager to the plugin theme interface. The properties read the manager's
 * current state directly. The constructor subscribes to the manager's change event and re-raises
 * it on the thread pool.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using ElbeVo.Interfaces.Models;
using GarneVel.Utilities;
using System.Threading.Tasks;

namespace GarneVel.Services;

public class ThemeService : IThemeService
{
    public event Action<ThemeMode>? OnThemeChanged;

    public ThemeService()
    {
        ThemeManager.Instance.OnThemeChanged += ThemeManager_OnThemeChanged;
    }

    public ThemeMode CurrentTheme => ThemeManager.Instance.ThemeMode;

    public bool IsLightTheme => ThemeManager.Instance.IsLightTheme;

    public bool IsHighContrast => ThemeManager.Instance.IsHighContrast;

    private void ThemeManager_OnThemeChanged(ThemeMode mode)
    {
        // Subscribers run on a thread-pool thread, not the thread that raised the change. Their
        // exceptions are logged and not propagated back to ThemeManager.
        Task.Run(() =>
        {
            try
            {
                OnThemeChanged?.Invoke(mode);
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"ThemeService OnThemeChanged Exception: {ex}");
            }
        });
    }
}
