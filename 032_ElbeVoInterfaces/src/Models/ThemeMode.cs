/*
 * Theme choices reported by IThemeService: default, light or dark.
 */
namespace ElbeVo.Interfaces.Models;

public enum ThemeMode
{
    Default,
    Light,
    Dark
}
