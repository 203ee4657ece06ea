/*
 * Holds the main window's view state that bindings read: the maximize-button icon, title-bar
 * margin, theme, and the splash, frame-navigation and freeze-image flags, each setter raising a
 * change notification. Commands minimize the main window, toggle its maximized state and close it.
 * Initialize hooks the window's state changes to keep the title-bar chrome in step and starts the
 * shared PowerManager, which Dispose later releases. Initialize and the commands act on
 * Application.Current.MainWindow, so that window must exist before they run.
 */
using GarneVel.Models;
using GarneVel.PowerManagement;
using GarneVel.Utilities;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GarneVel.ViewModel
{
    public class MainViewModel : NotifyObject, IDisposable
    {
        private PowerManager _powerManager;
        /// <summary>
        /// The default icon and margin match the values the StateChanged handler sets outside the
        /// maximized state, so the chrome is consistent before the first state change.
        /// </summary>
        private string _maxButtonIconSource = "/res/Window/Normal.svg";
        private Thickness _titleBarMargin = new Thickness(0, 0, 4, 0);
        private bool _isLightTheme = true;
        private bool _showSplashAnimation = true;
        private bool _showFrameNavigation;
        private bool _showFreezeImage;
        private ImageSource _freezeScreenshot;

        public ICommand MinCommand { get; set; }
        public ICommand MaxCommand { get; set; }
        public ICommand CloseCommand { get; set; }
        public string MaxButtonIconSource
        {
            get => _maxButtonIconSource;
            set
            {
                _maxButtonIconSource = value;
                // Notification names are literal strings and must match the property names for
                // bindings to update; every setter raises even when the value is unchanged.
                this.RaiseOnPropertyChanged("MaxButtonIconSource");
            }
        }
        public Thickness TitleBarMargin
        {
            get => _titleBarMargin;
            set
            {
                _titleBarMargin = value;
                this.RaiseOnPropertyChanged("TitleBarMargin");
            }
        }
        public bool IsLightTheme
        {
            get => _isLightTheme;
            set
            {
                _isLightTheme = value;
                this.RaiseOnPropertyChanged("IsLightTheme");
            }
        }

        /// <summary>
        /// Created when the type is first used. The constructor is also public, so other instances
        /// with their own commands can exist, all sharing PowerManager.Instance.
        /// </summary>
        public static MainViewModel Instance { get; private set; } = new MainViewModel();

        public MainViewModel()
        {
            _powerManager = PowerManager.Instance;
            this.MinCommand = new RelayCommand((o) =>
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }, null);
            this.MaxCommand = new RelayCommand((o) =>
            {
                if (Application.Current.MainWindow.WindowState == WindowState.Maximized)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                    return;
                }
                else
                {
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                    return;
                }
            }, null);
            this.CloseCommand = new RelayCommand((o) =>
            {
                // When the window is a MainWindow it is hidden through HideWindow first; Close
                // runs in every case.
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.HideWindow();
                }
                Application.Current.MainWindow.Close();
            }, null);
        }

        internal void Initialize()
        {
            Application.Current.MainWindow.StateChanged += delegate (object s, EventArgs e)
             {
                 // fix two monitors -> primary monitor -> maximum, blink problem
                 if (Application.Current.MainWindow.WindowState == WindowState.Maximized)
                 {
                     // While maximized, the window ends with no border style, the Max icon and a
                     // margin of 7 on the left, top and right.
                     Application.Current.MainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                     Application.Current.MainWindow.WindowState = WindowState.Maximized;
                     Application.Current.MainWindow.WindowStyle = WindowStyle.None;
                     MaxButtonIconSource = "/res/Window/Max.svg";
                     TitleBarMargin = new Thickness(7, 7, 7, 0);
                 }
                 else
                 {
                     // Minimizing also takes this branch, so it restores the single border, the
                     // Normal icon and the right-only margin of 4 just as restoring to normal
                     // does.
                     Application.Current.MainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                     MaxButtonIconSource = "/res/Window/Normal.svg";
                     TitleBarMargin = new Thickness(0, 0, 4, 0);
                 }
             };
            // The power manager is only started here, not in the constructor, so its work begins
            // when Initialize is called.
            _powerManager.Initialize();
        }

        public void Dispose()
        {
            _powerManager.Dispose();
        }

        public bool ShowSplashAnimation
        {
            get => _showSplashAnimation;
            set
            {
                _showSplashAnimation = value;
                RaiseOnPropertyChanged("ShowSplashAnimation");
            }
        }
        public bool ShowFrameNavigation
        {
            get => _showFrameNavigation;
            set
            {
                _showFrameNavigation = value;
                RaiseOnPropertyChanged("ShowFrameNavigation");
            }
        }
        public bool ShowFreezeImage
        {
            get => _showFreezeImage;
            set
            {
                _showFreezeImage = value;
                // Showing the freeze image hides frame navigation, and clearing it shows
                // navigation again. ShowFrameNavigation raises its own notification before
                // ShowFreezeImage does.
                ShowFrameNavigation = !_showFreezeImage;
                RaiseOnPropertyChanged("ShowFreezeImage");
            }
        }

        public ImageSource FreezeScreenshot
        {
            get => _freezeScreenshot;
            set
            {
                _freezeScreenshot = value;
                RaiseOnPropertyChanged("FreezeScreenshot");
            }
        }
    }
}
