/*
 * Registers the shell's host services with the plugin data context and then builds its service
 * provider. Nine of the eleven services are wrapped in AopProxy before registration; LoggerService
 * and DispatcherService are registered directly. BuildServiceProvider is called last, after every
 * registration has been made. If the context instance is null, the method logs an error and
 * returns without registering anything.
 */
using ElbeVo.Interfaces;
using ElbeVo.Interfaces.AopUtils;
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;

namespace GarneVel.Services;

public class ServicesRegister
{

    public static void InitServices()
    {
        IPluginDataContext? context = IPluginDataContext.Instance;
        if (context == null)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Error("IPluginDataContext Instance is null, cannot init services");
            return;
        }
        context.RegisterHostService<IMainWindowService>(AopProxy<IMainWindowService>.Create(new MainWindowService()));
        context.RegisterHostService<IShellMessageService>(AopProxy<IShellMessageService>.Create(new ShellMessageService()));
        context.RegisterHostService<ILoggerService>(new LoggerService());
        context.RegisterHostService<IRpcService>(AopProxy<IRpcService>.Create(new RpcService()));
        context.RegisterHostService<IProtocolService>(AopProxy<IProtocolService>.Create(new ProtocolService()));
        context.RegisterHostService<IUserService>(AopProxy<IUserService>.Create(new LoginOrOutService()));
        context.RegisterHostService<IWebViewService>(AopProxy<IWebViewService>.Create(new WebViewService()));
        context.RegisterHostService<IVantageApiService>(AopProxy<IVantageApiService>.Create(new VantageApiService()));
        context.RegisterHostService<IThemeService>(AopProxy<IThemeService>.Create(new ThemeService()));
        context.RegisterHostService<IPowerSavingService>(AopProxy<IPowerSavingService>.Create(new PowerSavingService()));
        context.RegisterHostService<IDispatcherService>(new DispatcherService());
        // Must follow all RegisterHostService calls.
        context.BuildServiceProvider();
    }

}
