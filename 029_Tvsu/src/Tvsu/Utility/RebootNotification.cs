using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tvsu.Utility
{
    /// <summary>
    /// The restart countdown: shows the attention text and the minutes left, and closes when the time is up (the
    /// caller then restarts) or when the session is locked or disconnected (OnSessionChanged is told first).
    /// </summary>
    public class RebootNotification : Form
    {
        private readonly Label _text = new Label { Dock = DockStyle.Fill, AutoSize = false };
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private int _secondsLeft;

        /// <summary>Minutes before the restart.</summary>
        public uint DelayTime { get; set; } = 5;

        public string Attention { get; set; } = string.Empty;

        public SessionSwitchEventHandler OnSessionChanged { get; set; }

        public RebootNotification()
        {
            Width = 420;
            Height = 160;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_text);
            _timer.Tick += (o, e) => Tick();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _secondsLeft = (int)DelayTime * 60;
            SystemEvents.SessionSwitch += SessionSwitched;
            Tick();
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            SystemEvents.SessionSwitch -= SessionSwitched;
            base.OnFormClosed(e);
        }

        private void Tick()
        {
            if (_secondsLeft <= 0)
            {
                Close();
                return;
            }
            _text.Text = Attention + System.Environment.NewLine + TimeSpan.FromSeconds(_secondsLeft).ToString(@"mm\:ss");
            _secondsLeft--;
        }

        private void SessionSwitched(object sender, SessionSwitchEventArgs e)
        {
            OnSessionChanged?.Invoke(sender, e);
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.RemoteDisconnect)
            {
                BeginInvoke(new Action(Close));
            }
        }
    }
}
