using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// The countdown shown before the restart that installed updates need: the attention text and the minutes
    /// left; it closes when the time is up, when the user picks "Restart now", or when the session switches
    /// (every switch is handed to OnSessionChanged; a lock or disconnect closes it).
    /// </summary>
    public class RebootNotification : Form
    {
        private readonly Label _text = new Label { Dock = DockStyle.Fill };
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private DateTime _end;

        public RebootNotification()
        {
            Text = "System Update";
            Width = 420;
            Height = 180;
            TopMost = true;
            var restart = new Button { Text = "Restart now", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(_text);
            Controls.Add(restart);
            _timer.Tick += (s, e) => Tick();
            Load += (s, e) =>
            {
                _end = DateTime.Now.AddMinutes(DelayTime);
                SystemEvents.SessionSwitch += SessionSwitched;
                _timer.Start();
                Tick();
            };
            FormClosed += (s, e) =>
            {
                _timer.Stop();
                SystemEvents.SessionSwitch -= SessionSwitched;
            };
        }

        /// <summary>Minutes until the restart.</summary>
        public uint DelayTime { get; set; }

        public string Attention { get; set; }

        public SessionSwitchEventHandler OnSessionChanged { get; set; }

        private void Tick()
        {
            var left = _end - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            _text.Text = $"{Attention}{Environment.NewLine}{(int)left.TotalMinutes}:{left.Seconds:00}";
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
