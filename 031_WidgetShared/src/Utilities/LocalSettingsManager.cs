using Evritra.VantageService.Utilities.Addin;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// Keeps the widget's settings in the current user's addin settings of this library, so the addin (045) and
    /// the widget host (050) read and write the same values from their two processes.
    /// </summary>
    public class LocalSettingsManager : ILocalSettingsManager
    {
        public bool WidgetEnabled()
        {
            return Read(AddinConstant.WidgetHostStatuskey) == LocalEnum.WidgetStatus.Opened.ToString();
        }

        public void RecordEntry(string entry)
        {
            Write(AddinConstant.WidgetCurrentEntry, entry);
        }

        public void SetStatus(LocalEnum.WidgetStatus status)
        {
            Write(AddinConstant.WidgetHostStatuskey, status.ToString());
        }

        public string Read(string key)
        {
            return AddinSetting.CurrentUser.Read(key);
        }

        public void Write(string key, string value)
        {
            AddinSetting.CurrentUser.Write(key, value);
        }
    }
}
