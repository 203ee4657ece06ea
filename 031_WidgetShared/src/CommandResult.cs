namespace WidgetShared
{
    /// <summary>
    /// Error codes of the widget addin's replies.
    /// </summary>
    public enum CommandResult
    {
        Success = 0,
        Failed = 1,
    }
}
