using System;
using System.ComponentModel;

namespace AudioDeviceChangeWindow
{
    /// <summary>
    /// The popup's theme: dark or light, told to the bindings on each change.
    /// </summary>
    public class AudioThemeViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDarkMode { get; private set; }

        public void SetDarkMode(bool isDarkMode)
        {
            if (IsDarkMode == isDarkMode)
            {
                return;
            }

            IsDarkMode = isDarkMode;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDarkMode)));
        }

        public void Dispose()
        {
            PropertyChanged = null;
        }
    }
}
