using System;
using System.Drawing;
using System.Windows.Forms;
using Evritra.VantageService.Utilities;
using ObnoRo.Config;
using ObnoRo.UserControls;
using ObnoRo.Utilities;
using WidgetShared.Utilities;

namespace ObnoRo
{
    /// <summary>
    /// The widget window: a small borderless top-most window at the bottom right of the screen holding the web
    /// view of the entry's UI. It records itself open, comes forward when a second start asks, offers a restart
    /// when the web view fails, and reloads when the web UI files are updated.
    /// </summary>
    public class WidgetForm : Form
    {
        private readonly Options _options;
        private readonly string _para;

        public WidgetForm(Options options, string para)
        {
            _options = options;
            _para = para;
            WidgetApp.MainWnd = this;
            WidgetApp.WebView2 = new WidgetWebView2 { Dock = DockStyle.Fill };
            WidgetApp.WebView2.Failed += OnWebViewFailed;
            Controls.Add(WidgetApp.WebView2);

            Text = "ObnoRo";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = DarkModeManager.IsDarkMode ? Color.Black : Color.White;
            float scale = WindowHelper.GetScreenScaleRatio();
            ClientSize = new Size((int)(WidgetConstant.WindowWidth * scale), (int)(WidgetConstant.WindowHeight * scale));
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Bottom - Height);
            WebUIUpdateHelper.GetInstance().RegisterNotifyUpdateHanlder(OnWebUiUpdated);
        }

        public string EntryUrl => $"{ConfigAgent.RouteRoot}v1/web/{_options.Entry}/default/index.html"
            + (string.IsNullOrEmpty(_options.MsgNotificationArgs) ? string.Empty : "?msgNotificationArgs=" + Uri.EscapeDataString(_options.MsgNotificationArgs));

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ((ILocalSettingsManager)new LocalSettingsManager()).SetStatus(LocalEnum.WidgetStatus.Opened);
            WidgetApp.WebView2.Navigate(EntryUrl);
        }

        protected override void WndProc(ref Message m)
        {
            if (SingleInstanceManager.WM_SHOWFIRSTINSTANCE != 0 && m.Msg == SingleInstanceManager.WM_SHOWFIRSTINSTANCE)
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            }

            base.WndProc(ref m);
        }

        private void OnWebUiUpdated()
        {
            WebView2RequestInterceptor.GetInstance().Reload();
            BeginInvoke(new Action(() => WidgetApp.WebView2.Navigate(EntryUrl)));
        }

        private void OnWebViewFailed(object sender, EventArgs e)
        {
            BeginInvoke(new Action(() =>
            {
                if (WebView2ErrorDialog.IsRunning())
                {
                    return;
                }

                if (new WebView2ErrorDialog().ShowDialog(this) == DialogResult.Retry)
                {
                    ProcessUtil.RestartWidget(_para, "WebView2 failed");
                }

                Close();
            }));
        }
    }
}
