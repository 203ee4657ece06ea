using Microsoft.Web.WebView2.Core;

namespace GarneVel.Utilities
{
    /// <summary>Whether a WebView2 runtime is installed (its version can be read).</summary>
    public static class WebView2RuntimeDetector
    {
        public static bool CheckWebView2Runtime()
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("WebView2 runtime not found: " + ex.Message);
                return false;
            }
        }
    }
}
