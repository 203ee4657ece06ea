/*
 * Code-behind for a page asking to install a root certificate. The default mode offers OK and No
 * Thanks, and the failed mode offers only Try Again. NavigateTo sets button visibility and the
 * localized button and message text for the chosen mode. OK sends a click metric and then runs a
 * forced manual install in the background. No Thanks sends a metric and shuts the application
 * down.
 */
using GarneVel.Dependency;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Resources;
using Features.Metrics.Helper;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using Windows.System.UserProfile;
using static GarneVel.Resources.Resources;

namespace GarneVel.Views.Dependency
{
    public partial class InstallRootCertPage : Page, INotifyPropertyChanged
    {

        public string OkText
        {
            // Upper-cased on read, so the message built in NavigateTo receives the capitalized
            // label.
            get => _okText.ToUpperInvariant();
            set
            {
                if (_okText == value) return;
                _okText = value;
                OnPropertyChanged(nameof(OkText));
            }
        }

        public string ThanksText
        {
            get => _thanksText.ToUpperInvariant();
            set
            {
                if (_thanksText == value) return;
                _thanksText = value;
                OnPropertyChanged(nameof(ThanksText));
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

        public InstallRootCertPage()
        {
            InitializeComponent();

            // Same culture selection as InstallDependencyPage, written to the shared static
            // Resources.Culture.
            GarneVel.Resources.Resources.Culture = new CultureInfo(GlobalizationPreferences.Languages.FirstOrDefault() ?? "en-US");
        }

        private string _okText = "OK";
        private string _thanksText = "NO THANKS";
        private string _msgText;
        public event PropertyChangedEventHandler PropertyChanged;

        #region  nav interface

        public void NavigateTo(string param)
        {
            // for InstallDependencyPage.InstallRootCertFailedPage
            if (param.Contains("failed=true", StringComparison.OrdinalIgnoreCase))
            {
                btnGroup.Visibility = Visibility.Visible;

                okBtn.Visibility = Visibility.Visible;
                thanksBtn.Visibility = Visibility.Collapsed;

                OkText = InstallDependencyPage_TryAgainBtnTxt;
                MsgText = InstallRootCertPage_InstallRootCertFailedMsg;
            }
            else // Default InstallRootCertPage
            {
                btnGroup.Visibility = Visibility.Visible;

                okBtn.Visibility = Visibility.Visible;
                thanksBtn.Visibility = Visibility.Visible;

                // OkText must be set before the message is built, because the "%s" placeholder is
                // filled from it. For example, a resource label "Ok" appears in the message as
                // "OK".
                OkText = AllowInstallingDependency_OKBtnTxt;
                ThanksText = AllowInstallingDependency_NoBtnTxt;

                string tmpMsg = InstallRootCertPage_InstallMsg;
                MsgText = tmpMsg.Replace("%s", OkText);
            }
        }

        #endregion

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            _ = Task.Run(async () =>
            {
                var context = "InstallRootCertPage.Okay";
                var pageTag =  "Vantage.InstallRootCertPage";

                // Only the failed mode sets the try-again label, and that label selects the
                // failed-page metric context and page tag.
                if (OkText == InstallDependencyPage_TryAgainBtnTxt)
                {
                    context = "InstallRootCertFailedPage.TryAgain";
                    pageTag = "Vantage.InstallRootCertFailedPage";
                }
                DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateFeatureClickMetric(context, pageTag));

                // Passes true, whereas the retry on InstallDependencyPage passes false.
                await DependencyAgent.ForceManualInstallDependencies(true);
            });
        }

        private void OnThanksButtonClick(object sender, RoutedEventArgs e)
        {
            // Sent through SendWithGTA, not SendWithShell like the other clicks. It is issued
            // before Shutdown, while the application is still running.
            DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateFeatureClickMetric("InstallRootCertPage.NoThanks", "Vantage.InstallRootCertPage"));
            Application.Current.Shutdown();
        }
    }
}
