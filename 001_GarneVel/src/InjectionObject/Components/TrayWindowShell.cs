/*
 * Exposes tray-window operations to COM callers and forwards them to App.TrayWindow. Status-text,
 * status-bar and pin-button changes are queued on VantageUiDispatcher at Normal priority, while
 * height updates run on the calling thread. SafeExecute skips the work and logs it when no tray
 * window exists, and logs exceptions instead of rethrowing them.
 */
using System;
using System.Runtime.InteropServices;
using GarneVel.Dependency;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace GarneVel.InjectionObject.Components;

[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public class TrayWindowShell : EventListener
{
    public void UpdateHeight(double height)
    {
        SafeExecute(() => App.TrayWindow.UpdateWebViewHeight(height));
    }

    public void UpdateStatusText(double cpu, double memory)
    {
        VantageUiDispatcher.RunAsync(
            () => SafeExecute(() => App.TrayWindow?.UpdateStatusText(cpu, memory)), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Returns before the event is sent: a thread-pool task wraps sender and data into one JSON
    /// object with "sender" and "data" fields and passes it to the three-argument DispatchEvent
    /// overload.
    /// </summary>
    public void DispatchEvent(string sender, string name, string data)
    {
        _ = Task.Run(() =>
        {
            DispatchEvent(name, new
            {
                sender = sender,
                data = data
            }.ToJson(), false);
        });
    }

    public void UpdateStatusBarVisisbility(bool isVisible)
    {
        VantageUiDispatcher.RunAsync(() => SafeExecute(async () =>
            await App.TrayWindow.UpdateStatusBarVisisbility(isVisible)), DispatcherPriority.Normal);
    }

    /// <summary>
    /// A missing window is logged at Info with the delegate's method name.
    /// </summary>
    private void SafeExecute(Action action)
    {
        try
        {
            if (App.TrayWindow != null)
            {
                action.Invoke();
            }
            else
            {
                LogUtil.Logger.Info($"TrayWindow is null when trying to execute action: {action?.Method?.Name}");
            }
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error($"Exception in SafeExecute, error: {ex.Message}");
        }  
    }

    public bool IsPinButtonVisible
    {
        get
        {
            return App.TrayWindow?.PinButtonVisible ?? false;
        }
        // The assignment is queued, so a read right after a set can still return the old value,
        // and the value is dropped if the window is gone when the queued work runs.
        set
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                if (App.TrayWindow != null)
                {
                    App.TrayWindow.PinButtonVisible = value;
                }
            }, DispatcherPriority.Normal);
        }
    }
}
