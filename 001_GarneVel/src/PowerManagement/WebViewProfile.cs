/*
 * Freezes and thaws the embedded web view around power saving. Entering runs on the UI dispatcher:
 * it captures a PNG of the current page, turns it into a BitmapImage shown through the main view
 * model, then suspends the browser core. Exiting makes the view visible, resumes the core and
 * hides the image. Both paths do nothing while the core has not been created.
 */
using GarneVel.Dependency;
using GarneVel.ViewModel;
using Evritra.VantageService.Utilities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace GarneVel.PowerManagement
{
    internal class WebViewProfile : IPowerProfile
    {
        public Task EnterPowerSavingAsync(CancellationToken token)
        {
            // The result of Run is not awaited, so the returned task is already complete before
            // capture and suspension finish, and the token is never read.
            VantageUiDispatcher.Run(async () =>
            {
                if (App.WebView2?.CoreWebView2 == null)
                {
                    return;
                }

                LogUtil.Logger.Info("Start to enter power saving mode BeginInvoke");
                try
                {
                    using (var screenshotMemoryStream = new MemoryStream())
                    {
                        await App.WebView2.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, screenshotMemoryStream);
                        // Capture leaves the stream positioned at its end, so it is rewound for
                        // Bitmap to read the PNG from the start.
                        screenshotMemoryStream.Position = 0;
                        var screenshotImage = ConvertToBitmapImage(new Bitmap(screenshotMemoryStream));
                        ShowWebViewScreenshot(screenshotImage);
                        // Suspension happens only after the screenshot has been handed to the view
                        // model, so the image is in place before the page stops running.
                        await App.WebView2.CoreWebView2.TrySuspendAsync();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("EnterPowerSavingAsync() failed, error: " + ex.Message);
                }
            });
            return Task.CompletedTask;
        }

        public async Task ExitPowerSavingAsync()
        {
            await VantageUiDispatcher.RunAsync(() =>
            {
                if (App.WebView2?.CoreWebView2 == null)
                {
                    return;
                }

                // Show the WebView when wake up from idle
                App.WebView2.Visibility = System.Windows.Visibility.Visible;
                // Resume runs before the screenshot is hidden, so the frozen image stays up until
                // the view is live again.
                App.WebView2.CoreWebView2.Resume();
                HideWebViewScreenshot();
            });
        }

        private void ShowWebViewScreenshot(BitmapImage image)
        {
            MainViewModel.Instance.FreezeScreenshot = image;
            MainViewModel.Instance.ShowFreezeImage = true;
        }

        private void HideWebViewScreenshot()
        {
            MainViewModel.Instance.ShowFreezeImage = false;
        }

        private BitmapImage ConvertToBitmapImage(Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is why the memory stream
                // can be disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }
    }
}
