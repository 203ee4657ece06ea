namespace WidgetShared.Utilities
{
    /// <summary>
    /// The edition of the companion app, as VantageManager and SegmentAgent tell it.
    /// </summary>
    public enum VantageType
    {
        Consumer,
        Commercial,
    }
}
