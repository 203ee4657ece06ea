namespace WidgetShared.Utilities
{
    /// <summary>
    /// What the widget keeps about itself for the current user: the entry last shown and whether the widget is open.
    /// </summary>
    public interface ILocalSettingsManager
    {
        bool WidgetEnabled();

        void RecordEntry(string entry);

        void SetStatus(LocalEnum.WidgetStatus status);
    }
}
