/*
 * Shows a download window for an upgrade package. Once loaded, it starts a WebClient download of
 * downUrl into downLocalPath, advances the progress bar, shows an estimated remaining time and
 * cycles background images every three seconds. The completion handler stops the timer and sets
 * DialogResult to true only for an error-free, uncancelled download, while a failure to start sets
 * it to false. Closing the window sets isClosed and cancels the transfer, so the completion
 * handler that follows leaves DialogResult alone.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Diagnostics;
using System.Timers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using ValdeRel.Utils;

namespace ValdeRel.FuncLogic
{
    public partial class UpgradeWindow : Window, INotifyPropertyChanged
    {
        // 临时进度
        private int tmpPercentage = 0;
        // 轮播计时器
        private System.Timers.Timer timer;
        // 上一张图片值
        private int imgNum;
        /// <summary>
        /// Started in the constructor; its elapsed seconds are the divisor of the download-rate
        /// estimate.
        /// </summary>
        private Stopwatch stopwatch;

        // 进度条背景图
        private string _pbBgImageSource = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\background.png";
        // 进度条前景图
        private string _pbFgImageSource = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\foreground.png";
        // 背景图
        private string _bgImageSource;

        private string downUrl = string.Empty;
        private string downLocalPath = string.Empty;
        /// <summary>
        /// The constructor appends Images\AI or Images\Preload to this folder, and Timer_Elapsed
        /// reads imgNum1.png through imgNum4.png from it.
        /// </summary>
        public string BaseImageDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        WebClient client = null;
        private string rName = string.Empty;
        private bool IsAiVersion = false;
        /// <summary>
        /// Set on close so that the completion handler, which still runs after CancelAsync, returns
        /// before touching DialogResult.
        /// </summary>
        private bool isClosed = false;
        // 通知属性值更改
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string BgImageSource
        {
            get { return _bgImageSource; }
            set
            {
                _bgImageSource = value;
                OnPropertyChanged("BgImageSource");
            }
        }

        public string PbBgImageSource
        {
            get { return _pbBgImageSource; }
            set
            {
                _pbBgImageSource = value;
                OnPropertyChanged("PbBgImageSource");
            }
        }

        public string PbFgImageSource
        {
            get { return _pbFgImageSource; }
            set
            {
                _pbFgImageSource = value;
                OnPropertyChanged("PbFgImageSource");
            }
        }

        /// <summary>
        /// Chooses the image folder and icon by isAiVersion, loads the first background into
        /// imgUnder when the file exists, and binds the window to itself. It also loads the
        /// minimize image and font, then starts the 3-second rotation timer and the stopwatch. Only
        /// the background load is guarded, so a missing logo or minimize image throws out of the
        /// constructor.
        /// </summary>
        public UpgradeWindow(string downUrl, string downLocalPath, bool isAiVersion)
        {
            InitializeComponent();
            this.IsAiVersion = isAiVersion;
            string logoPath = null;
            if (isAiVersion)
            {
                BaseImageDir = BaseImageDir + "\\Images\\AI";
                logoPath = BaseImageDir + "\\AiLogo.ico";
            }
            else
            {
                BaseImageDir = BaseImageDir + "\\Images\\Preload";
                logoPath = BaseImageDir + "\\BaiyingLogo.ico";
            }

            BgImageSource = BaseImageDir + "\\imgNum1.png";
            try
            {
                if (File.Exists(BgImageSource))
                {
                    BitmapImage bgIma = new BitmapImage();
                    bgIma.BeginInit();
                    bgIma.UriSource = new Uri(BgImageSource, UriKind.Absolute);
                    // OnLoad reads the bitmap fully at EndInit, so the file is not held open
                    // afterwards.
                    bgIma.CacheOption = BitmapCacheOption.OnLoad;
                    bgIma.EndInit();

                    imgUnder.Background = new ImageBrush(bgIma);
                    this.UpdateLayout();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"load BgBitmapImage error {ex}");
            }
            this.downUrl = downUrl;
            this.downLocalPath = downLocalPath;
            // Makes bindings in the markup resolve against this window's BgImageSource and
            // progress-bar image properties.
            this.DataContext = this;

            ImageSource imgsource = new BitmapImage(new Uri(logoPath));
            this.Icon = imgsource;

            BitmapImage minBitmapImage = new BitmapImage(new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\minBtn.png", UriKind.Absolute));
            imgMin.Source = minBitmapImage;

            // 设置字体
            string fontPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SourceHanSansCN-Regular.otf";
            this.Resources.Add("CustomFont", new FontFamily(new Uri(fontPath), "#SourceHanSansCN-Regular"));
            lbDown.FontFamily = (FontFamily)(this.Resources["CustomFont"]);

            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.Interval = 3000;//设置定时时间 3000ms=3s
                timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);//设置要执行的方法Timer_Elapsed
            }

            timer.Enabled = true;
            timer.Start();//启动定时器

            stopwatch = new Stopwatch();
            stopwatch.Start();

            this.Closed += UpgradeWindow_Closed;
        }

        /// <summary>
        /// Each step has its own try block, so a failing CancelAsync still lets Dispose run.
        /// </summary>
        private void UpgradeWindow_Closed(object sender, EventArgs e)
        {
            isClosed = true;
            if(client != null)
            {
                try
                {
                    client.CancelAsync();
                }
                catch(Exception ex)
                {
                    LogUtil.Logger.Error($"UpgradeWindow_Closed CancelAsync Exception: {ex}");
                }
                try
                {
                    client.Dispose();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"UpgradeWindow_Closed Dispose Exception: {ex}");
                }
            }
        }

        /// <summary>
        /// Creates the WebClient kept in the client field, logs its request headers, hooks the
        /// handlers and starts the download. If starting fails, DialogResult is set to false.
        /// </summary>
        private void DownLoadFile(bool isToSaveAs = false)
        {
            try
            {
                client = new WebClient();
                try
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (var key in client.Headers.Keys)
                    {
                        dict.Add((string)key, client.Headers[(string)key]);
                    }
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(dict, Formatting.Indented);
                    LogUtil.Logger.Info($"DownLoadFile json is {json}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"DownLoadFile Init Web client Exception occurred,msg is :{ex.Message}");
                }

                client.DownloadProgressChanged += Client_DownloadProgressChanged;
                client.DownloadFileCompleted += Client_DownloadFileCompleted;
                LogUtil.Logger.Info($"UpgradeWindow downLoadFile downUrl is {downUrl} downLocalPath is {downLocalPath}");
                client.DownloadFileAsync(new Uri(downUrl), downLocalPath);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"DownLoadFile start download Exception: {ex}");
                DialogResult = false;
            }
        }

        /// <summary>
        /// Runs on a timer thread every 3 s and cycles imgNum through 1, 2, 3, 4, 1; for example, 4
        /// becomes 5 and wraps to 1. The first tick picks imgNum1, the same image the constructor
        /// showed.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // 设置背景图
            imgNum++;
            if (imgNum > 4)
            {
                imgNum = 1;
            }
            string imgUrl = BaseImageDir + "\\imgNum" + imgNum.ToString() + ".png";
            BgImageSource = imgUrl;
        }

        /// <summary>
        /// Stops the clock and the image rotation before anything else, so neither keeps running
        /// after the transfer ends, whatever the outcome.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            stopwatch.Stop();
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Stop();
            }
            if (isClosed)
            {
                return;
            }
            if (e.Error != null)
            {
                LogUtil.Logger.Error($"Client_DownloadFileCompleted error: {e.Error}");
            }
            // True only for a successful download; on a window shown with ShowDialog, setting
            // DialogResult also closes it.
            DialogResult = e.Error == null && !e.Cancelled;
        }

        private bool HasShowResponseLog = false;
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == tmpPercentage) { return; }
            // Response headers and proxy details are logged only once, on the first changed
            // percentage.
            if (!HasShowResponseLog)
            {
                HasShowResponseLog = true;
                try
                {
                    WebClient client = (WebClient)sender;
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (var key in client.ResponseHeaders.Keys)
                    {
                        dict.Add((string)key, client.ResponseHeaders[(string)key]);
                    }
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(dict);
                    LogUtil.Logger.Info("Client_DownloadProgressChanged response header is " + json);
                    if (client.Proxy != null)
                    {
                        var Proxydict = DictionaryHelper.ToDictionary(client.Proxy);
                        LogUtil.Logger.Info($"Client_DownloadProgressChanged response proxy is {Proxydict}");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("HasShowResponseLog error message is " + ex.Message);
                }
            }
            try
            {
                // Pings the download host once per new percentage; any exception is swallowed so
                // that it never interrupts the progress display.
                if(e.ProgressPercentage != pingTempPercentage)
                {
                    if(pingUri == null)
                    {
                        pingUri = new Uri(downUrl);
                    }
                    CommonHelper.PingHost(pingUri.Authority);
                    pingTempPercentage = e.ProgressPercentage;
                }
            }
            catch (Exception) { }
            tmpPercentage = e.ProgressPercentage;
            pb.Value = this.tmpPercentage;

            TimeSpan timeSpan = stopwatch.Elapsed;

            // Remaining minutes equal bytes left divided by the rate (bytes received over elapsed
            // seconds), divided by 60 and rounded up. For example, 100 MB total with 20 MB
            // received in 40 s gives 80 / 0.5 = 160 s, or 2.67 min, shown as 3.
            double toReceivedTime = Math.Ceiling((e.TotalBytesToReceive - e.BytesReceived) / (e.BytesReceived / timeSpan.TotalSeconds) / 60);
            lbDown.Content = string.Format("下载中，剩余完成时间{0}分钟", toReceivedTime);

            LogUtil.Logger.Info($"toReceivedTime = Math.Ceiling(({e.TotalBytesToReceive} - {e.BytesReceived}) / ({e.BytesReceived} / {timeSpan.TotalSeconds}) / 60)");
        }

        private int pingTempPercentage = 0;
        private Uri pingUri;

        /// <summary>
        /// Starts the download only after the window has loaded, with the progress bar reset to 0.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.tmpPercentage = 0;
            this.pb.Value = 0;
            DownLoadFile();
        }

        private void imgMin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging the grid.
            this.DragMove();
        }
    }
}
