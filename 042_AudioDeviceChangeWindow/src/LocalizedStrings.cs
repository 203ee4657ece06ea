using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace AudioDeviceChangeWindow
{
    /// <summary>
    /// The texts of one window (resource Strings/&lt;name&gt;.resx) in the culture last set; bindings hear of a change.
    /// </summary>
    public class LocalizedStrings : INotifyPropertyChanged
    {
        private readonly ResourceManager _resources;

        private CultureInfo _culture = CultureInfo.CurrentUICulture;

        public LocalizedStrings(string name)
        {
            _resources = new ResourceManager("AudioDeviceChangeWindow.Strings." + name, typeof(LocalizedStrings).Assembly);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key] => _resources.GetString(key, _culture);

        public void Refresh(CultureInfo culture)
        {
            _culture = culture ?? CultureInfo.CurrentUICulture;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
