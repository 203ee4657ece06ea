/*
 * Builds a small topmost notice about an audio issue and hides it once the pointer has stayed away
 * for a while. The constructor parses the notification's JSON data into AudioData and picks an
 * issue kind from the issue id and from which device names are present. TitleTextContent and
 * BodyTextContent map that kind to localized keys with fallbacks and fill in a placeholder. The
 * window is its own binding source and raises change notices for those text properties whenever
 * Loc changes. A one-second timer, started on pointer leave, deactivation or a hover check, hides
 * the window after Time_To_Hide_Seconds away; pointer entry stops it.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using VelleDex.MetricsHelper;
using System.Globalization;
using VelleDex.ContractHandlers;

namespace AudioDeviceChangeWindow
{
    public partial class AudioDeviceChangeWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Ticks every second while running; each tick only checks elapsed time, so the hide
        /// happens on the first tick at or past the limit.
        /// </summary>
        private DispatcherTimer _hideTimer;
        /// <summary>
        /// Start of the current away period; HideTimer_Tick measures from here.
        /// </summary>
        private DateTime _mouseLeaveTime;
        /// <summary>
        /// Last hover state set by the enter, leave and hover-check handlers, read by the tick and
        /// Deactivated handlers.
        /// </summary>
        private bool _isMouseOverWindow;
        /// <summary>
        /// With one-second ticks, a window left at 0 s hides on the tick at about 10 s, never much
        /// later than 11 s after leaving.
        /// </summary>
        private const int Time_To_Hide_Seconds = 10;
        /// <summary>
        /// WindowManager sets this false so the Loaded handler does not overwrite its stacking
        /// placement.
        /// </summary>
        public bool UseDefaultBottomRightPosition { get; set; } = true;
        public LocalizedStrings Loc { get; } = new LocalizedStrings("AudioDeviceChangeWindow");
        public AudioThemeViewModel Theme { get; } = new AudioThemeViewModel();
        public AudioDataViewModel AudioData { get; } = new AudioDataViewModel();

        public AudioDeviceChangeWindow(VelleDex.ContractHandlers.IssueNotification issueNotification)
        {
            InitializeComponent();
            // Theme is released when the window closes, not when it is hidden, so a hidden window
            // keeps its theme.
            this.Closed += (s, e) => Theme.Dispose();
            // Any exception here, such as bad JSON or a missing processInfo, is swallowed:
            // AudioData keeps whatever was set before the failure, and the change notices and
            // metrics call are skipped.
            try
            {
                var issueId = issueNotification.IssueId;
                // Each branch deserializes IssueData the same way; an id matching none of the
                // three leaves AudioData untouched.
                if (issueId == IssueConstants.Audio_Spk_Mic_Not_Same_Device)
                {
                    AudioData.IssueType = AudioIssueType.Audio_Spk_Mic_Not_Same_Device;
                    var audioIssueInfo = JsonConvert.DeserializeObject<AudioIssueInfo>(issueNotification.IssueData);
                    AudioData.AppName = audioIssueInfo.processInfo.AppName;
                }
                else if (issueId == IssueConstants.Audio_Not_Latest_Plugin_Device)
                {
                    var audioIssueInfo = JsonConvert.DeserializeObject<AudioIssueInfo>(issueNotification.IssueData);
                    AudioData.AppName = audioIssueInfo.processInfo.AppName;
                    // Both names present gives the combined kind reporting the speaker name; only
                    // one gives the speaker or mic kind with that name; neither leaves IssueType
                    // as it was.
                    if (!string.IsNullOrEmpty(audioIssueInfo.SpeakerName) && !string.IsNullOrEmpty(audioIssueInfo.MicrophoneName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Not_Latest_Plugin_Device;
                        AudioData.AudioDeviceName = audioIssueInfo.SpeakerName;
                    }
                    else if (!string.IsNullOrEmpty(audioIssueInfo.SpeakerName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Not_Latest_Plugin_Device_Speaker;
                        AudioData.AudioDeviceName = audioIssueInfo.SpeakerName;
                    }
                    else if (!string.IsNullOrEmpty(audioIssueInfo.MicrophoneName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Not_Latest_Plugin_Device_Mic;
                        AudioData.AudioDeviceName = audioIssueInfo.MicrophoneName;
                    }
                }
                else if (issueId == IssueConstants.Audio_Using_Internal_DEVICE)
                {
                    var audioIssueInfo = JsonConvert.DeserializeObject<AudioIssueInfo>(issueNotification.IssueData);
                    AudioData.AppName = audioIssueInfo.processInfo.AppName;
                    // Same choice by which names are present, but no device name is stored because
                    // the internal-device bodies fill only the app name.
                    if (!string.IsNullOrEmpty(audioIssueInfo.SpeakerName) && !string.IsNullOrEmpty(audioIssueInfo.MicrophoneName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Using_Internal_Audio;
                    }
                    else if (!string.IsNullOrEmpty(audioIssueInfo.SpeakerName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Using_Internal_Speaker;
                    }
                    else if (!string.IsNullOrEmpty(audioIssueInfo.MicrophoneName))
                    {
                        AudioData.IssueType = AudioIssueType.Audio_Using_Internal_Mic;
                    }

                }

                // The bindings also read these values when DataContext is set below, so the text
                // is current either way.
                OnPropertyChanged("TitleTextContent");
                OnPropertyChanged("BodyTextContent");
                OnPropertyChanged("HasTitle");
                // Logs a popup event in the background with the app name as parameter; reached
                // only when parsing succeeded.
                CollectPopupMetrics(issueId, "Popup", AudioData.AppName, "Audio");
            }
            catch
            {
            }

            // Set DataContext to the Window itself to allow direct binding to TitleTextContent and HasTitle
            this.DataContext = this;

            // Ensure proper language is set
            var culture = SystemLanguageHelper.GetPreferredCulture();
            // Loads strings for the preferred culture before the automation name is computed from
            // them.
            Loc.Refresh(culture);
            // Relays any Loc change as changes to the three text properties, so a language switch
            // through SetLanguage redraws title and body when Loc raises the event.
            Loc.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged("TitleTextContent");
                OnPropertyChanged("BodyTextContent");
                OnPropertyChanged("HasTitle");
            };

            // Update AutomationProperties.Name after XAML bindings are resolved and language set
            UpdateAutomationNameSafe();

            // Initialize hide timer
            _hideTimer = new DispatcherTimer();
            _hideTimer.Interval = TimeSpan.FromSeconds(1);
            _hideTimer.Tick += HideTimer_Tick;

            // Add event handlers
            this.Activated += AudioDeviceChangeWindow_Activated;
            // Deactivation starts the countdown only when the pointer is outside; enter and leave
            // keep _isMouseOverWindow current.
            this.Deactivated += AudioDeviceChangeWindow_Deactivated;
            this.MouseEnter += AudioDeviceChangeWindow_MouseEnter;
            this.MouseLeave += AudioDeviceChangeWindow_MouseLeave;

            // Initialize mouse tracking flag
            _isMouseOverWindow = false;

            // Check if mouse is currently over window when it loads
            this.Loaded += (s, e) =>
            {
                // Skipped for windows shown through WindowManager, which places them itself.
                if (UseDefaultBottomRightPosition)
                {
                    PositionToBottomRight();
                }
                // Starts the countdown straight away if the window appears without the pointer
                // over it.
                CheckInitialMouseHover();
            };

            // Handle case where window is already active when shown
            this.ContentRendered += (s, e) =>
            {
                // Each check with the pointer outside resets _mouseLeaveTime, so the ten seconds
                // count from the latest of Loaded, ContentRendered and Activated.
                CheckInitialMouseHover();
            };
        }

        /// <summary>
        /// Set the language for the window
        /// </summary>
        /// <param name="cultureName">Culture name (e.g., "en-US" or "zh-CN")</param>
        public void SetLanguage(string cultureName)
        {
            try
            {
                // An unknown culture name makes CultureInfo throw; the catch logs it and falls
                // back to the preferred system culture.
                var culture = new System.Globalization.CultureInfo(cultureName);
                Loc.Refresh(culture);
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("Failed to set language for AudioDeviceChangeWindow");
                var culture = SystemLanguageHelper.GetPreferredCulture();
                Loc.Refresh(culture);
            }
        }

        /// <summary>
        /// Show the window
        /// </summary>
        public new void Show()
        {
            // Hides Window.Show, so it runs only when called through this type; WindowManager uses
            // dynamic dispatch to reach it.
            base.Show();
            // Ensure the automation name is current when visible
            UpdateAutomationNameSafe();
            // Activate runs after base.Show, so the window asks to be activated even when
            // ShowActivated was set false beforehand.
            this.Topmost = true;
            this.Activate();
            this.Focus();
        }

        // Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Determine whether to display the title based on the IssueType
        public bool HasTitle
        {
            // False only for the three internal-device kinds, which show a body alone.
            get
            {
                // Speaker/Mic/Audio internal use only displays the message body without a title
                return AudioData.IssueType != AudioIssueType.Audio_Using_Internal_Speaker &&
                       AudioData.IssueType != AudioIssueType.Audio_Using_Internal_Mic &&
                       AudioData.IssueType != AudioIssueType.Audio_Using_Internal_Audio;
            }
        }

        public string TitleTextContent
        {
            get
            {
                // Keeps the title empty for body-only kinds, matching HasTitle.
                if (!HasTitle) return string.Empty;

                string template;
                switch (AudioData.IssueType)
                {
                    case AudioIssueType.Audio_Spk_Mic_Not_Same_Device:
                        // Each specific key falls back to the generic title; a blank or missing
                        // plugin-title string yields the AudioDeviceChanged_Title text.
                        template = GetStringWithFallback("Audio_Spk_Mic_Not_Same_Device_Title", "AudioDeviceChanged_Title");
                        return ApplyAppName(template);
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device:
                        template = GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Title", "AudioDeviceChanged_Title");
                        return ApplyAppName(template);
                    // Mic and speaker variants share the plugin title; only their bodies differ.
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device_Mic:
                        template = GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Title", "AudioDeviceChanged_Title");
                        return ApplyAppName(template);
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device_Speaker:
                        template = GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Title", "AudioDeviceChanged_Title");
                        return ApplyAppName(template);
                    // Internal kinds never get here because of the early return above; this covers
                    // any other IssueType.
                    default:
                        template = GetStringWithFallback("AudioDeviceChanged_Title");
                        return ApplyAppName(template);
                }
            }
        }

        public string BodyTextContent
        {
            get
            {
                // Body must always be present
                switch (AudioData.IssueType)
                {
                    case AudioIssueType.Audio_Spk_Mic_Not_Same_Device:
                        return ApplyAppName(GetStringWithFallback("Audio_Spk_Mic_Not_Same_Device_Body", "AudioDeviceChanged_Body"));
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device:
                        // The plugin bodies pass the device name to the two-argument ApplyAppName,
                        // so their AppName placeholder is filled with the device name rather than
                        // the application name; an empty device name leaves the placeholder as
                        // written.
                        return ApplyAppName(GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Body", "AudioDeviceChanged_Body"), AudioData.AudioDeviceName);
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device_Speaker:
                        return ApplyAppName(GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Speaker_Body", "AudioDeviceChanged_Body"), AudioData.AudioDeviceName);
                    case AudioIssueType.Audio_Not_Latest_Plugin_Device_Mic:
                        return ApplyAppName(GetStringWithFallback("Audio_Not_Latest_Plugin_Device_Mic_Body", "AudioDeviceChanged_Body"), AudioData.AudioDeviceName);
                    // Internal-device bodies fill the placeholder with AudioData.AppName, or with
                    // empty text when it is null.
                    case AudioIssueType.Audio_Using_Internal_Speaker:
                        return ApplyAppName(GetStringWithFallback("Audio_Using_Internal_Speaker_Body", "AudioDeviceChanged_Body"));
                    case AudioIssueType.Audio_Using_Internal_Mic:
                        return ApplyAppName(GetStringWithFallback("Audio_Using_Internal_Mic_Body", "AudioDeviceChanged_Body"));
                    case AudioIssueType.Audio_Using_Internal_Audio:
                        return ApplyAppName(GetStringWithFallback("Audio_Using_Internal_Audio_Body", "AudioDeviceChanged_Body"));
                    default:
                        return ApplyAppName(GetStringWithFallback("AudioDeviceChanged_Body"));
                }
            }
        }

        /// <summary>
        /// Tries each key in order and returns the first value that is not blank; a key whose
        /// lookup throws is skipped, and if every key fails the result is an empty string, which
        /// ApplyAppName passes through unchanged.
        /// </summary>
        private string GetStringWithFallback(params string[] keys)
        {
            foreach (var key in keys)
            {
                try
                {
                    var value = this.Loc[key];
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets the window's automation name to title and body joined by a space; Trim drops the
        /// leading space when there is no title, so an empty title and "Body" give "Body". A blank
        /// result leaves any earlier name in place, and exceptions are ignored so a text lookup
        /// failure cannot stop construction or Show.
        /// </summary>
        private void UpdateAutomationNameSafe()
        {
            try
            {
                var title = this.HasTitle ? this.TitleTextContent : string.Empty;
                var body = this.BodyTextContent;
                var combined = string.Format("{0} {1}", title, body).Trim();
                if (!string.IsNullOrWhiteSpace(combined))
                {
                    System.Windows.Automation.AutomationProperties.SetName(this, combined);
                }
            }
            catch { }
        }

        // Apply [AppName] placeholder
        private string ApplyAppName(string text)
        {
            // Null or empty text is returned as is.
            if (string.IsNullOrEmpty(text))
                return text;
            var appName = this.AudioData?.AppName ?? string.Empty;

            // Only the first placeholder style found is replaced, at every occurrence; "{AppName}
            // switched" with AppName "Chat" gives "Chat switched". The bare "AppName" check comes
            // last so the bracketed forms are matched whole first.
            if (text.Contains("{AppName}")) return text.Replace("{AppName}", appName);
            if (text.Contains("%AppName%")) return text.Replace("%AppName%", appName);
            if (text.Contains("$AppName$")) return text.Replace("$AppName$", appName);
            if (text.Contains("[AppName]")) return text.Replace("[AppName]", appName);
            if (text.Contains("AppName")) return text.Replace("AppName", appName);

            return text;
        }

        /// <summary>
        /// Same substitution with a value supplied by the caller, used for device names; an empty
        /// value returns the text with its placeholder untouched.
        /// </summary>
        private string ApplyAppName(string text, string app)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (string.IsNullOrEmpty(app))
            {
                return text;
            }

            if (text.Contains("{AppName}")) return text.Replace("{AppName}", app);
            if (text.Contains("%AppName%")) return text.Replace("%AppName%", app);
            if (text.Contains("$AppName$")) return text.Replace("$AppName$", app);
            if (text.Contains("[AppName]")) return text.Replace("[AppName]", app);
            if (text.Contains("AppName")) return text.Replace("AppName", app);
            return text;
        }

        /// <summary>
        /// Centres the window horizontally in the work area and puts its bottom 10 units above the
        /// work area bottom, from Width and Height; a 1920-wide area and a 400-wide window give
        /// Left 760.
        /// </summary>
        private void PositionToBottomRight()
        {
            var workingArea = SystemParameters.WorkArea;
            this.Left = workingArea.Left + (workingArea.Width - this.Width) / 2;
            this.Top = workingArea.Bottom - this.Height - 10; // 10px margin from bottom
        }

        /// <summary>
        /// Sets _isMouseOverWindow from IsMouseOver and starts or stops the timer to match; each
        /// call with the pointer outside restarts the away period from now, even when the timer is
        /// already running.
        /// </summary>
        private void CheckInitialMouseHover()
        {
            // Check if cursor is over the window when it starts shown
            if (!this.IsMouseOver)
            {
                _isMouseOverWindow = false;
                _mouseLeaveTime = DateTime.Now;
                if (!_hideTimer.IsEnabled)
                {
                    _hideTimer.Start();
                }
            }
            else
            {
                _isMouseOverWindow = true;
                // Make sure timer is stopped when mouse is over window
                if (_hideTimer.IsEnabled)
                {
                    _hideTimer.Stop();
                }
            }
        }

        private void AudioDeviceChangeWindow_Activated(object sender, EventArgs e)
        {
            // Check if mouse is over window when activated
            CheckInitialMouseHover();
        }

        /// <summary>
        /// Starts the countdown only if the pointer is outside and no countdown is running, so an
        /// away period already under way is not reset.
        /// </summary>
        private void AudioDeviceChangeWindow_Deactivated(object sender, EventArgs e)
        {
            // Tool window deactivated, but only start hide sequence if mouse is not over window
            if (!_isMouseOverWindow && !_hideTimer.IsEnabled)
            {
                _mouseLeaveTime = DateTime.Now;
                _hideTimer.Start();
            }
        }

        /// <summary>
        /// Entering stops the countdown; the away time is reset only by the next leave or hover
        /// check.
        /// </summary>
        private void AudioDeviceChangeWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseOverWindow = true;
            if (_hideTimer.IsEnabled)
            {
                _hideTimer.Stop();
            }
        }

        private void AudioDeviceChangeWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOverWindow = false;
            // A fresh leave restarts the ten seconds even if an earlier countdown was still
            // running.
            _mouseLeaveTime = DateTime.Now;

            // Start timer if not already running (handles direct window-to-window movement)
            if (!_hideTimer.IsEnabled)
            {
                _hideTimer.Start();
            }
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            // Only hide if mouse has been away for at least Time_To_Hide_Seconds
            if (!_isMouseOverWindow && (DateTime.Now - _mouseLeaveTime).TotalSeconds >= Time_To_Hide_Seconds)
            {
                // Hide, not Close: the window stays alive and Theme is not disposed;
                // WindowManager's visibility handler drops it from its list.
                _hideTimer.Stop();
                this.Hide();
            }
        }

        /// <summary>
        /// The task is not awaited, so its outcome and any exception never reach the caller.
        /// </summary>
        private void CollectPopupMetrics(string issueId, string action, string param, string ItemParent)
        {
            // Run metrics collection in background to avoid blocking UI thread
            Task.Run(() =>
            {
                VelleDex.MetricsHelper.EventLogger.Instance.LogItemLoadedEvent(issueId, action, param, ItemParent);
            });
        }
    }
}
