/*
 * Reports the current theme and contrast state, and raises an event when the theme changes.
 */
using System;
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IThemeService
{
    ThemeMode CurrentTheme { get; }
    
    bool IsLightTheme { get; }
    
    bool IsHighContrast { get; }
    
    event Action<ThemeMode> OnThemeChanged;
}
