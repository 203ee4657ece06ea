/*
 * Code-behind for a page that shows dependency installation in three modes chosen by the
 * navigation parameter: failed, upgrade, or the default install view with a progress bar. Bindable
 * properties raise PropertyChanged only when their value changes. Progress reports from the static
 * DependencyAgent event, subscribed in the constructor, feed the bar. In failed mode a timer polls
 * DependencyAgent; once the service and the WebView2 runtime are both ready, it tells the agent
 * and navigates the main window home.
 */
using GarneVel.Dependency;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Resources;
using Features.Metrics.Helper;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using Windows.System.UserProfile;
using System.ComponentModel;
using GarneVel.Config;
using static GarneVel.Resources.Resources;

namespace GarneVel.Views.Dependency
{
    public partial class InstallDependencyPage : Page, INotifyPropertyChanged
    {

        public string TryAgainText { 
            // The getter upper-cases the stored text, so bound buttons show capitals whatever case
            // the resource uses. The setter compares against the stored value, not the upper-cased
            // one.
            get => _tryAgainText.ToUpperInvariant();
            set
            {
                if (_tryAgainText == value) return;
                _tryAgainText = value;
                OnPropertyChanged(nameof(TryAgainText));
            } 
        }

        public string DownloadText { 
            get => _downloadText.ToUpperInvariant();
            set
            {
                if (_downloadText == value) return;
                _downloadText = value;
                OnPropertyChanged(nameof(DownloadText));
            }
        }
        public string MsgText
        {
            get { return _msgText; }
            set
            {
                if (_msgText != value)
                {
                    _msgText = value;
                    OnPropertyChanged(nameof(MsgText));
                }
            }
        }

        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                if (_progressValue != value)
                {
                    _progressValue = value;
                    OnPropertyChanged(nameof(ProgressValue));
                }
            }
        }

        public string ProgressText
        {
            get { return _progressText; }
            set
            {
                if (_progressText != value)
                {
                    _progressText = value;
                    OnPropertyChanged(nameof(ProgressText));
                }
            }
        }

        public InstallDependencyPage()
        {
            InitializeComponent();

            // Sets the shared static resource culture from the user's first preferred Windows
            // language, falling back to en-US when that list is empty. The localized strings read
            // later use this culture.
            GarneVel.Resources.Resources.Culture = new CultureInfo(GlobalizationPreferences.Languages.FirstOrDefault() ?? "en-US");
            DependencyAgent.DependencyProgressReported += OnDependencyProgressReported;
        }

        /// <summary>
        /// Drives the readiness polling in failed mode. Every NavigateTo branch disposes it first,
        /// so at most one poll schedule is live.
        /// </summary>
        private Timer _timer;
        private string _tryAgainText = "Try Again";
        private string _downloadText = "download";
        private string _msgText;
        private double _progressValue;
        private string _progressText;
        public event PropertyChangedEventHandler PropertyChanged;

        #region  nav interface

        /// <summary>
        /// "failed=true" is tested before "upgrade=true", so a parameter containing both takes the
        /// failed path. Matching is by case-insensitive substring, and a null parameter throws.
        /// </summary>
        public async Task NavigateTo(string param)
        {
            // for DependencyFailedPage
            if (param.Contains("failed=true", StringComparison.OrdinalIgnoreCase))
            {
                pbGroup.Visibility = Visibility.Collapsed;
                btnGroup.Visibility = Visibility.Visible;

                TryAgainText = InstallDependencyPage_TryAgainBtnTxt;
                DownloadText = InstallDependencyPage_DownLoadBtnTxt;

                var context = "VantageServiceInstallFailedPage";
                // If the WebView2 runtime is missing, the page offers Try Again. Otherwise it
                // shows the general failure message with a download button.
                var status = await DependencyAgent.IsDependencyReady();
                if (!status.IsWebView2RuntimeReady)
                {
                    tryAgainBtn.Visibility = Visibility.Visible;
                    downloadBtn.Visibility = Visibility.Collapsed;
                    MsgText = InstallDependencyPage_InstallWv2RuntimeFailedMsg;
                    context = "WebView2RuntimeInstallFailedPage";

                    ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateWebViewRuntimeInstallPageViewMetrics()));
                }
                else
                {
                    tryAgainBtn.Visibility = Visibility.Collapsed;
                    downloadBtn.Visibility = Visibility.Visible;
                    downloadBtn.VerticalAlignment = VerticalAlignment.Center;
                    MsgText = InstallDependencyPage_FailedMsg;
                }

                ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateDependencyFailedPageViewMetrics(context)));

                _timer?.Dispose();

                // A due time of 0 runs the first check at once, then again every 1000 * 15 = 15000
                // ms.
                _timer = new Timer(CheckVantageSvcStatus, null, 0, 1000 * 15);
            }
            else if (param.Contains("upgrade=true", StringComparison.OrdinalIgnoreCase))
            {
                _timer?.Dispose();

                pbGroup.Visibility = Visibility.Visible;
                btnGroup.Visibility = Visibility.Collapsed;

                MsgText = InstallDependencyPage_UpgradeMsg;
            }
            else // Default DependencyInstallPage
            {
                _timer?.Dispose();

                // The bar must be reset because OnDependencyProgressReported only moves forward.
                // Without the reset, reports lower than the previous run's value would be ignored.
                ProgressValue = 0;
                ProgressText = "0%";
                pbGroup.Visibility = Visibility.Visible;
                btnGroup.Visibility = Visibility.Collapsed;

                MsgText = InstallDependencyPage_InstallMsg;
            }
        }

        #endregion

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnManualInstallDependencies(object sender, RoutedEventArgs e)
        {
            // Runs off the UI thread and is not awaited, so the click returns immediately.
            _ = Task.Run(async () =>
            {
                string context = "DependencyFailedPage.TryAgain";
                var status = await DependencyAgent.IsDependencyReady();
                if (!status.IsWebView2RuntimeReady)
                    context = "DependencyFailedPage.WebView2RuntimeTryAgain";
                DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateDependencyTryAgainFeatureClickMetrics(context));

                await DependencyAgent.ForceManualInstallDependencies(false);
            });
        }

        private void OnDownloadDependencies(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the address open in the shell's default handler instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo()
            {
                FileName = "https://files.example/preload/ElbeVo_Official_v2.0.exe",
                UseShellExecute = true
            });

            DependencyAgent.NotifyDependenciesDownloadClicked();            
        }

        private void OnDependencyProgressReported(object sender, string e)
        {
            // The report is a percentage as text, and int.Parse throws on anything that is not an
            // integer. The value only rises: with the bar at 40, a report of "35" is ignored,
            // while "60" sets the bar to 60 and the text to "60%".
            var progressValue = int.Parse(e);
            if (progressValue > ProgressValue)
            {
                ProgressValue = progressValue;
                ProgressText = $"{progressValue}%";
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. The UI steps at the end are handed to
        /// VantageUiDispatcher.Run.
        /// </summary>
        private async void CheckVantageSvcStatus(object state)
        {
            var status = await DependencyAgent.IsDependencyReady();
            if (status.IsVantageSvcReady && status.IsWebView2RuntimeReady)
            {
                // Stops polling first so that later ticks do not repeat the hand-off.
                _timer.Dispose();

                _ = DependencyAgent.NotifyDeployAssistExitAsync();

                VantageUiDispatcher.Run(() =>
                {
                    GarneVel.Helper.ConsentDialogHelper.DismissAllConsentDialogs();
                    var mainWindow = (MainWindow)Application.Current.MainWindow;
                    // The null-conditional call covers a missing main window, but the direct cast
                    // still requires the window to be a MainWindow.
                    mainWindow?.NavigateToHomePage(ConfigAgent.RouteRoot);
                });
            }
        }
    }
}
