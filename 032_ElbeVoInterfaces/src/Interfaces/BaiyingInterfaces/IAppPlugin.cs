/*
 * Application lifecycle hooks for a plugin: startup, dependency readiness, exit and unload.
 */
using System.Windows;
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;

public interface IAppPlugin
{
    void OnStartup(Application app, StartupEventArgs e);

    PluginResult<object> ExitApp();
    void OnDependencyReady();
    
    void OnUnload();
}
