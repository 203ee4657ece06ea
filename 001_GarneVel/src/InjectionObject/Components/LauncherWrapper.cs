using System.Runtime.InteropServices;
using GarneVel.Utilities.COM;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>vantageAPI.Launcher: opens a URI (a web address or a protocol) with its default handler; the callback gets whether it launched.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class LauncherWrapper
    {
        public async void LaunchUriAsync(string uri, object callback)
        {
            var launched = false;
            try
            {
                launched = Uri.TryCreate(uri, UriKind.Absolute, out var target)
                           && await Windows.System.Launcher.LaunchUriAsync(target);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"LaunchUriAsync({uri}) failed: {ex.Message}");
            }
            COMHelper.InvokeJsCallBack(callback, launched);
        }
    }
}
