using System.Resources;

namespace ObnoRo.Resources
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager Manager = new ResourceManager("ObnoRo.Resources.Resources", typeof(Resources).Assembly);

        internal static string WebView2ExceptionDialog_Title => Manager.GetString(nameof(WebView2ExceptionDialog_Title));

        internal static string WebView2ExceptionDialog_CommonContent => Manager.GetString(nameof(WebView2ExceptionDialog_CommonContent));

        internal static string WebView2ExceptionDialog_RestartWidgetBtnTxt => Manager.GetString(nameof(WebView2ExceptionDialog_RestartWidgetBtnTxt));

        internal static string WebView2ExceptionDialog_CancelWidgetBtnTxt => Manager.GetString(nameof(WebView2ExceptionDialog_CancelWidgetBtnTxt));
    }
}
