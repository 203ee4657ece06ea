namespace WidgetShared.Utilities
{
    public static class LocalEnum
    {
        /// <summary>
        /// The widget host's state as it records it: open while its window runs, closed when it quits.
        /// </summary>
        public enum WidgetStatus
        {
            Opened,
            Closed,
        }
    }
}
