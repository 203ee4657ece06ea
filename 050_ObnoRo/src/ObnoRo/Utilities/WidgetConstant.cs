namespace ObnoRo.Utilities
{
    /// <summary>
    /// Definetion of the constant value used in the widget host
    /// </summary>
    public class WidgetConstant
    {
        /// <summary>
        /// 窗口的宽度
        /// </summary>
        public static readonly int WindowWidth = 64;

        /// <summary>
        /// webview2的高度
        /// </summary>
        public static readonly int WindowHeight = 64;
    }
}
