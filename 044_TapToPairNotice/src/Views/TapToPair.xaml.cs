/*
 * Drives a window that walks the user through tap-to-pair Bluetooth setup. It reacts to JSON
 * notifications from App.ClientNotification and updates the view model's PairingList rows, whose
 * PairType values drive the row display. Button handlers send requests through PipeSend and move
 * rows into Loading or Cancel. Modal overlays (device choice, unpair confirm, unpairing, Bluetooth
 * error, generic error, close confirmation) each set MainContent.IsModalActive and return keyboard
 * focus to a list row when closed. Finish, learn more, quit and confirmed close all leave via
 * SwitchWindows.
 */
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TapToPairNotice.ClassDefinition;
using TapToPairNotice.Control;
using TapToPairNotice.Helper;
using TapToPairNotice.ViewModels;

namespace TapToPairNotice.Views
{
    /// <summary>
    /// Interaction logic for TapToPair.xaml
    /// </summary>
    public partial class TapToPair : Window, INotifyPropertyChanged
    {
        public const double DesignWidth = 678;//678 view width

        /// <summary>
        /// The view model is built with a reference to this window; its PairingList is the single
        /// list that every notification handler and button handler reads and rewrites.
        /// </summary>
        private readonly TapToPairViewModels TapToPairViewModels;
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _desertTheme;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes. UpdateVideoSource sets it
        /// on every theme change.
        /// </summary>
        public bool DesertTheme
        {
            get => _desertTheme;
            set
            {
                if (_desertTheme != value)
                {
                    _desertTheme = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DesertTheme)));
                }
            }
        }

        /// <summary>
        /// Gates the refresh button so only one refresh request is outstanding. ChoiceMaskRefresh
        /// clears it, and an "identifyDevices" notification sets it again.
        /// </summary>
        private bool TriggerRefresh = true;

        public TapToPair()
        {
            InitializeComponent();

            // The view model must exist before DataContext is set and before any notification
            // arrives, because the handlers below dereference PairingList without a null check.
            TapToPairViewModels = new TapToPairViewModels(this);
            DataContext = TapToPairViewModels;

            // Applies the current theme once at startup; later theme switches reach
            // UpdateVideoSource through the ThemeChanged subscription on the next line.
            UpdateVideoSource(ThemeManager.CurrentTheme);
            DesertTheme = ThemeManager.CurrentTheme == ProgramTheme.ContrastDesert;
            // These three events are static, so they keep a reference to this window; the Closed
            // handler below removes each subscription so a closed window stops receiving theme,
            // language and pipe notifications.
            ThemeManager.ThemeChanged += UpdateVideoSource;
            LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
            App.ClientNotification += App_PipeClientNotification;

            BottomTip.Text = string.Format(LanguageManager.Instance["MatchingWindow.PairingCompletionPrompt1"], "");

            this.Closed += (e, send) =>
            {
                ThemeManager.ThemeChanged -= UpdateVideoSource;
                LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
                App.ClientNotification -= App_PipeClientNotification;
            };

            this.Loaded += (s, e) =>
            {
                EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildShow", 1 } });
            };

            // Re-centres the window on each size change unless it has been moved, then caps its
            // height to the work area and gives the remaining space to the scroll viewer.
            this.SizeChanged += (s, e) =>
            {
                if (!WindowManager.windowMoved)
                {
                    WindowScaler.CenterWindow(this);
                }

                var workingArea = SystemParameters.WorkArea;
                this.MaxHeight = workingArea.Height - 20;
                // Height left for the scrollable list after the top area, the finish box and an
                // 80-unit margin. Example: a 1040 work area gives MaxHeight 1020; with TopArea 300
                // and FinishBox 100 the list gets 1020-300-100-80 = 540.
                var FinishBoxAndScrollViewerList = this.MaxHeight - TopArea.ActualHeight - FinishBox.ActualHeight - 80;
                OverallScrollbar.MaxHeight = FinishBoxAndScrollViewerList;
            };
        }


        #region 逻辑
        private void SwitchWindows()
        {
            var windows = this;
            // The next window is told whether any row ended Success or Connected; a null list
            // counts as no valid pairing.
            var hasValidPairing = TapToPairViewModels.PairingList?.Any(item => item.Type == PairType.Success || item.Type == PairType.Connected) ?? false;
            WindowManager.SwitchWindow(windows, new EnjoyWindow(hasValidPairing));
        }

        /// <summary>
        /// Routes pipe notifications whose cmd is "oobe_multiDevice" by their "request" value;
        /// other commands and messages without a request are ignored. Any exception from a handler
        /// is logged by message and swallowed, so one bad message does not break later ones.
        /// </summary>
        private void App_PipeClientNotification(JObject data)
        {
            try
            {
                if (data["cmd"]?.ToString() == "oobe_multiDevice")
                {
                    if (data["request"] != null)
                    {
                        var request = data["request"].ToString();
                        if (request == "identifying")
                        {
                            // Before a new identification starts, rows still showing Success are
                            // shown as Connected, so only the newest pairing shows the success
                            // state.
                            foreach (var item in TapToPairViewModels.PairingList)
                            {
                                if (item.Type == PairType.Success)
                                {
                                    item.Type = PairType.Connected;
                                }
                            }

                            // Appends a placeholder row at the end of the list. ScanCompleted and
                            // SelectDevice later replace it with the found device or remove it.
                            TapToPairViewModels.PairingList.Add(new PairingItem()
                            {
                                Type = PairType.Identify
                            });
                        }
                        else if (request == "identifyDevices")
                        {
                            // Scan results re-enable the refresh button before they are handled,
                            // so the user can refresh the list that is about to appear.
                            TriggerRefresh = true;
                            ScanCompleted(data);//扫描完毕
                        }
                        else if (request == "pairingDevice")
                        {
                            PairingInProgress(data, PairType.Loading);
                        }
                        else if (request == "pairedSuccess")
                        {
                            PairingInProgress(data, PairType.Success);
                        }
                        else if (request == "pairFail")
                        {
                            PairingInProgress(data, PairType.Fail);
                        }
                        else if (request == "pairCanceled")
                        {
                            PairCanceled(data);//主动取消配网后响应
                        }
                        else if (request == "unPairResult")
                        {
                            UnpairResult(data);
                        }
                        else if (request == "btAdapterError")
                        {
                            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapError", 1 } });
                            OpenBluetoothAbnormality();
                        }
                        else if (request == "someWrong")
                        {
                            OpenSomeWrong();
                        }
                        else if (request == "canHandleOnTap")
                        {
                            //检测异常界面，互斥弹窗打开时，忽略本次TAP
                            var canHandle = (TapToPairViewModels.PairingList?.Any(item => item.Type == PairType.Loading || item.Type == PairType.Unknown || item.Type == PairType.Cancel)) != true &&
                                            UnpairMask.Visibility != Visibility.Visible &&
                                            UnpairingMask.Visibility != Visibility.Visible &&
                                            SomeWrong.Visibility != Visibility.Visible &&
                                            BluetoothAbnormality.Visibility != Visibility.Visible;
                            // Answers the service: a tap is accepted only when no row is pairing
                            // (Loading, Unknown or Cancel) and none of the four blocking overlays
                            // is shown. A null PairingList makes the Any term null, which is not
                            // true, so it does not block.
                            PipeSend.IgnoreTap(data["cmd"]?.ToString(), canHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Re-reads the localized bottom tip and rebuilds the text of an open unpair or unpairing
        /// overlay so that it shows the new language. Closed overlays are left alone because their
        /// text is rebuilt when they are opened.
        /// </summary>
        private void LanguageManager_LanguageChanged()
        {
            BottomTip.Text = string.Format(LanguageManager.Instance["MatchingWindow.PairingCompletionPrompt1"], "");

            if (UnpairMask.Visibility == Visibility.Visible && CurrentBluetoothDevice != null)
            {
                RemovePrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairPrompt"], CurrentBluetoothDevice?.Name);
            }

            if (UnpairingMask.Visibility == Visibility.Visible && CurrentBluetoothDevice != null)
            {
                RemoveingPrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairingDevice"], CurrentBluetoothDevice?.Name);
            }
        }


        /// <summary> Change the graph according to the skin </summary>
        private void UpdateVideoSource(ProgramTheme Theme)
        {
            DesertTheme = ThemeManager.CurrentTheme == ProgramTheme.ContrastDesert;
            // The Theme argument picks the animations: Light and ContrastDesert use the light GIFs
            // and every other theme uses the dark ones. DesertTheme is read from
            // ThemeManager.CurrentTheme instead.
            if (Theme == ProgramTheme.Light || Theme == ProgramTheme.ContrastDesert)
            {
                animatedImage1.SourcePath = "Resources/image/DynamicImageResources/bt_light.gif";
                animatedImage2.SourcePath = "Resources/image/DynamicImageResources/guidance_light.gif";
            }
            else
            {
                animatedImage1.SourcePath = "Resources/image/DynamicImageResources/bt_dark.gif";
                animatedImage2.SourcePath = "Resources/image/DynamicImageResources/guidance_dark.gif";
            }
        }
        #endregion

        #region 按钮事件

        /// <summary> x关闭响应 </summary>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguideXclick", 1 } });
            // While any row is still pairing or cancelling, closing is turned into a confirmation
            // overlay; ConfirmClose or CloseGoBack then decides.
            if (TapToPairViewModels.PairingList?.Any(item => item.Type == PairType.Loading || item.Type == PairType.Unknown || item.Type == PairType.Cancel) == true)
            {
                EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguideexitwindows", 1 } });
                OpenCloseConfirmation();
                return;
            }

            // The confirmation is hidden first so that focus and modal state are reset before the
            // window is switched.
            CloseCloseConfirmation();
            SwitchWindows();
        }

        /// <summary> finish响应 </summary>
        private void Finish(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguidefinishclick", 1 } });
            // The finish notice runs on a worker thread and the window switch does not wait for
            // it.
            Task.Run(() => PipeSend.TapToPairFinish());
            SwitchWindows();
        }

        /// <summary> Learn more响应 </summary>
        private void LearnMore_Click(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguidelinkclick", 1 } });
            Task.Run(() => PipeSend.TapToPairShareSetting());
            SwitchWindows();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // Acts only on a row bound to a PairingItem with a non-empty BTAddress; the service
            // cancels by address, and the row shows Cancel until a "pairCanceled" notification
            // moves it to CancelEnd.
            if (sender is FrameworkElement element && element.DataContext is PairingItem device && device != null && device.BTAddress != null && device.BTAddress != "")
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapParingClick", 1 } });
                LogUtil.Logger.Info("Cancel device: " + device?.ToString());
                PipeSend.SelectCancel(device.BTAddress);
                TapToPairViewModels.PairingList.FirstOrDefault(Pairing => Pairing == device).Type = PairType.Cancel;
            }
        }

        /// <summary>
        /// Device chosen for unpairing. UnPair sets it, and MaskUnpair, MaskCancel, UnpairResult
        /// and the language refresh read it. It is set back to null when the unpair flow ends.
        /// </summary>
        private PairingItem CurrentBluetoothDevice;
        /// <summary>
        /// Only opens the confirmation overlay; nothing is sent to the service until MaskUnpair
        /// runs.
        /// </summary>
        private void UnPair(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement elem && elem.DataContext is PairingItem device)
            {
                CurrentBluetoothDevice = device;
                RemovePrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairPrompt"], CurrentBluetoothDevice?.Name);
                OpenUnpairMask(RemovePrompt.Text);
            }
        }

        private void TryAgain(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is PairingItem device && device != null && device.BTAddress != null && device.BTAddress != "")
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapFailClick", 2 } });
                LogUtil.Logger.Info("TryAgain device: " + device?.ToString());
                PipeSend.SelectTryAgain(device.BTAddress);
                // Retrying puts the row straight back into Loading, so it counts as pairing for
                // close confirmation and tap blocking until a result notification arrives.
                TapToPairViewModels.PairingList.FirstOrDefault(Pairing => Pairing == device).Type = PairType.Loading;
            }
        }

        /// <summary> 跳转鼠标设置界面 </summary>
        private void MouseSetings(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement elem && elem.DataContext is PairingItem device)
            {
                // Sends the row's IconBaseName, not its address, to open mouse settings.
                PipeSend.SelectMouseSetings(device.IconBaseName);
            }
        }

        #endregion

        #region 弹窗打开与关闭
        /// <summary> 蓝牙设备选择弹窗 </summary>
        private void SelectDevice(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Handles a click in the multi-device chooser. It requires a non-empty address,
                // sends the choice to the service with the type that DeviceKinds derives from
                // IconBaseName, and then puts the chosen device at the end of PairingList in
                // Loading state.
                if (sender is FrameworkElement element && element.DataContext is PairingItem device && device != null && device.BTAddress != null && device.BTAddress != "")
                {
                    LogUtil.Logger.Info("Selected device: " + device?.ToString());

                    Task.Run(() => PipeSend.SelectDevice(device.BTAddress, DeviceKinds.TypeAnalysis(device.IconBaseName)));

                    //选择远程设备
                    if (TapToPairViewModels.PairingList.Any(x => x.BTAddress == device.BTAddress))
                    {
                        // Device already has a row. It is set to Loading and, if other rows exist,
                        // the trailing placeholder is dropped and the existing row is moved to the
                        // end.
                        var existingElement = TapToPairViewModels.PairingList.FirstOrDefault(x => x.BTAddress == device.BTAddress);
                        if (existingElement == null) return;
                        existingElement.Type = PairType.Loading;

                        // With a single row the existing device is that row, so removing the last
                        // item would remove the device itself; in that case it only changes state.
                        if (TapToPairViewModels.PairingList.Count > 1)
                        {
                            //移除最后一个无效的
                            TapToPairViewModels.PairingList.RemoveAt(TapToPairViewModels.PairingList.Count - 1);
                            //刷新PairingItem
                            existingElement.Type = PairType.Loading;
                            // Remove and Add move the row to the end of the list so it appears as
                            // the newest entry beside the scroll-to-end below.
                            TapToPairViewModels.PairingList.Remove(existingElement);
                            TapToPairViewModels.PairingList.Add(existingElement);
                        }
                    }
                    else
                    {
                        //选择本地设备
                        TapToPairViewModels.PairingList[TapToPairViewModels.PairingList.Count - 1] = device;
                        // New device: it replaces the trailing placeholder row in place and starts
                        // in Loading.
                        TapToPairViewModels.PairingList[TapToPairViewModels.PairingList.Count - 1].Type = PairType.Loading;
                    }

                    // Closes the chooser and focuses the last row, which now holds the selected
                    // device.
                    CloseMultipleDevices(TapToPairViewModels.PairingList.Count - 1);

                    // 显示 ListBox 的滚动条并滚动到最新项
                    PairinglistScrollLatest();
                }
            }
            catch (Exception ex)
            {
                // On any failure the chooser is still closed, without moving focus, so the window
                // does not stay modal.
                CloseMultipleDevices();
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary> 确认解除配对 </summary>
        private void MaskUnpair(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no remembered device the confirmation just closes and nothing is sent.
                if (CurrentBluetoothDevice == null)
                {
                    CloseUnpairMask();
                    return;
                }
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapSuccessClick", 2 } });
                // The unpair request runs on a worker thread with its own catch, because the outer
                // catch cannot see exceptions thrown inside the task.
                Task.Run(() => {
                    try
                    {
                        PipeSend.SelectUnpair(CurrentBluetoothDevice.BTAddress);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Task SelectUnpair error: " + ex.Message);
                    }
                });
                RemoveingPrompt.Text = string.Format(LanguageManager.Instance["TapToPairWindow.UnpairingDevice"], CurrentBluetoothDevice?.Name);
                CloseUnpairMask();
                // The confirm overlay is swapped for the progress overlay; UnpairResult or the
                // UnPairing button later closes it.
                OpenUnpairingMask(RemoveingPrompt.Text);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary> 取消配对设置 </summary>
        private void MaskCancel(object sender, RoutedEventArgs e)
        {
            try
            {
                // Finds the index of the remembered device so that focus returns to its row; -1
                // when it is not in the list, which closes the overlay without moving focus.
                var index = TapToPairViewModels.PairingList
                    .Select((item, idx) => new { item, idx })
                    .FirstOrDefault(x => x.item.BTAddress == CurrentBluetoothDevice.BTAddress)?.idx ?? -1;
                CloseUnpairMask(index);
            }
            catch
            {
                // An exception, such as a null remembered device, still closes the overlay, only
                // without refocusing.
                CloseUnpairMask();
            }

            // Cleared after either path so a later unpair result or language change does not use
            // the cancelled device.
            CurrentBluetoothDevice = null;
        }

        /// <summary> 选择设备处刷新按钮 </summary>
        private void ChoiceMaskRefresh(object sender, RoutedEventArgs e)
        {
            if (!TriggerRefresh)
            {
                return;
            }

            // The flag is cleared on the UI thread before the worker starts, so a second click
            // that arrives before "identifyDevices" returns early.
            TriggerRefresh = false;
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    { "Features.HardwareSettings.TaptopairOOBEGuildTapListClick", 1 }
                });
                PipeSend.SelectRefresh();
            });
        }

        /// <summary> 打开蓝牙 </summary>
        private void EnableBluetooth(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object>
                {
                    { "Features.HardwareSettings.TaptopairOOBEGuildTapFinishClick", 2 }
                });
                PipeSend.EnableBtAdpter();
            });
            // The error overlay is closed at once; the service reports again through
            // "btAdapterError" if the adapter still fails.
            CloseBluetoothAbnormality();
        }

        /// <summary> 关闭退出连接弹窗 </summary>
        private void QuitSmartShare(object sender, RoutedEventArgs e)
        {
            // Leaves the window without asking, even while rows are pairing.
            SwitchWindows();
        }

        /// <summary> 处理出错弹窗 </summary>
        private void WrongTryAgain(object sender, RoutedEventArgs e)
        {
            CloseSomeWrong();
        }

        /// <summary>
        /// Confirmed exit from the close confirmation; telemetry value 0 marks exit and CloseGoBack
        /// sends 1 for staying.
        /// </summary>
        private void ConfirmClose(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguideexitwindowsclick", 0 } });
            SwitchWindows();
        }

        private void CloseGoBack(object sender, RoutedEventArgs e)
        {
            EventBus.Instance.TelemetryLoggerReport("Click", new Dictionary<string, object> { { "Features.HardwareSettings.OOBEguideexitwindowsclick", 1 } });
            CloseCloseConfirmation();
        }

        /// <summary>
        /// Lets the user dismiss the progress overlay before the result arrives; focus then falls
        /// back to the first row.
        /// </summary>
        private void UnPairing(object sender, RoutedEventArgs e)
        {
            CloseUnpairingMask();
        }

        /// <summary> 显示 ListBox 的滚动条并滚动到最新项 </summary>
        private void PairinglistScrollLatest()
        {
            ScrollViewerList.ScrollToEnd();
        }

        /// <summary> 打开选择设备的弹窗 </summary>
        private void OpenMultipleDevices()
        {
            ChoiceMask.Visibility = Visibility.Visible;
            // Every overlay sets this flag on open and clears it on close, so closing any one
            // clears modal state even if another overlay is still shown.
            MainContent.IsModalActive = true;
        }

        /// <summary> 关闭选择设备弹窗 </summary>
        private void CloseMultipleDevices(int index = -1)
        {
            ChoiceMask.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
            // An index of -1 (the default) means no row is focused after closing.
            if (index > -1)
                FocusAccessibleBorder(index);
        }

        /// <summary> 打开确认解除配对的弹窗 </summary>
        private void OpenUnpairMask(string UnpairMaskTitle)
        {
            UnpairMask.Visibility = Visibility.Visible;
            UnpairMask.AccessibleText = UnpairMaskTitle;
            MainContent.IsModalActive = true;
        }

        /// <summary> 关闭确认解除配对的弹窗 </summary>
        private void CloseUnpairMask(int index = -1)
        {
            UnpairMask.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
            if (index > -1)
                FocusAccessibleBorder(index);
        }

        /// <summary> 打开解除配对的弹窗 </summary>
        private void OpenUnpairingMask(string UnpairMaskTitle)
        {
            UnpairingMask.Visibility = Visibility.Visible;
            UnpairingMask.AccessibleText = UnpairMaskTitle;
            MainContent.IsModalActive = true;
        }

        /// <summary> 关闭解除配对的弹窗 </summary>
        private void CloseUnpairingMask(int index = -1)
        {
            UnpairingMask.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
            if (index > -1)
            {
                FocusAccessibleBorder(index);
            }
            else
            {
                // Without an index, focus goes to the first row when the list has any.
                if (TapToPairViewModels.PairingList.Count > 0)
                {
                    FocusAccessibleBorder(0);
                }
            }
        }

        /// <summary> 打开蓝牙非正常状态弹窗 </summary>
        private void OpenBluetoothAbnormality()
        {
            BluetoothAbnormality.Visibility = Visibility.Visible;
            if (ChoiceMask.Visibility == Visibility.Visible)
                CloseMultipleDevices();
            // Like the other overlays, this one makes MainContent modal (after closing the device
            // choice, which clears it), and closing it clears modal again.
            MainContent.IsModalActive = true;
        }

        /// <summary> 关闭蓝牙非正常状态弹窗 </summary>
        private void CloseBluetoothAbnormality()
        {
            BluetoothAbnormality.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
            // Focus returns to the newest row, the last in the list.
            if (TapToPairViewModels.PairingList.Count > 0)
                FocusAccessibleBorder(TapToPairViewModels.PairingList.Count - 1);
        }

        /// <summary> 打开出错弹窗 </summary>
        private void OpenSomeWrong()
        {
            SomeWrong.Visibility = Visibility.Visible;
            MainContent.IsModalActive = true;
        }

        /// <summary> 关闭出错弹窗 </summary>
        private void CloseSomeWrong()
        {
            SomeWrong.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
        }

        /// <summary> 打开提示退出应用的弹窗 </summary>
        private void OpenCloseConfirmation()
        {
            CloseConfirmation.Visibility = Visibility.Visible;
            MainContent.IsModalActive = true;
            // The accessible text joins the prompt and its description with no separator.
            CloseConfirmation.AccessibleText = LanguageManager.Instance["TapToPairWindow.ClosePrompt"] + LanguageManager.Instance["TapToPairWindow.ClosePromptDescription"];
        }

        /// <summary> 关闭提示退出应用的弹窗 </summary>
        private void CloseCloseConfirmation()
        {
            CloseConfirmation.Visibility = Visibility.Collapsed;
            MainContent.IsModalActive = false;
            // Focus goes back to the close button, which opened the confirmation.
            CloseButton.Focus();
        }
        #endregion

        /// <summary>
        /// Focuses the AccessibleBorder inside the list row at index. ContainerFromIndex gives null
        /// when no container has been generated for that index, so nothing is focused then.
        /// </summary>
        public void FocusAccessibleBorder(int index = -1)
        {
            if (DeviceList.Items.Count == 0) return;
            if (DeviceList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement container)
            {
                var border = FindVisualChild<AccessibleBorder>(container);
                border?.Focus();
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree: each child is tested before its own descendants,
        /// and the first match wins. A null parent or no match returns null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                {
                    return result;
                }

                var deep = FindVisualChild<T>(child);
                if (deep != null)
                {
                    return deep;
                }
            }
            return null;
        }
        private void ScanCompleted(JObject obj)
        {
            // A missing or unparsable numDevices counts as 0, which takes the no-device branch
            // below.
            int numDevices = (obj["numDevices"]?.ToString() != null && int.TryParse(obj["numDevices"].ToString(), out var parsedNumDevices)) ? parsedNumDevices : 0;
            LogUtil.Logger.Info("ScanCompleted numDevices: " + numDevices);
            
            // Missing name or address becomes an empty string, a missing type becomes "100", and a
            // missing or invalid sortKey becomes int.MaxValue, so those devices sort last. OrderBy
            // keeps the original order for equal keys.
            var foundDevices = (obj["foundDevices"]?.Children<JObject>()
                .Select(d => new TempDevice
                {
                    Name = d["btName"]?.ToString() ?? string.Empty,
                    Addr = d["btAddr"]?.ToString() ?? string.Empty,
                    Type = !string.IsNullOrEmpty(d["btDeviceType"]?.ToString()) ? d["btDeviceType"]?.ToString() : "100",
                    SortKey = int.TryParse(d["sortKey"]?.ToString(), out var sortKey) ? sortKey : int.MaxValue,
                })
                .OrderBy(d => d.SortKey)
                .ToList()) ?? new List<TempDevice>();

            // No device found: the first Identify placeholder is removed and focus goes to the
            // last remaining row. If the list is now empty the index is -1 and nothing is focused.
            if (numDevices <= 0)
            {
                // 删除PairingList中正在配对的项
                var identifyItem = TapToPairViewModels.PairingList.FirstOrDefault(item => item.Type == PairType.Identify);
                if (identifyItem != null)
                {
                    TapToPairViewModels.PairingList.Remove(identifyItem);
                }

                CloseMultipleDevices(TapToPairViewModels.PairingList.Count - 1);
            }

            // The branch is chosen by numDevices, not by the length of foundDevices. Example:
            // numDevices 3 opens the chooser with the sorted list, numDevices 1 pairs
            // foundDevices[0] straight away.
            if (numDevices > 1)
            {
                var tempDevice = new ObservableCollection<PairingItem>(foundDevices.Select(d => new PairingItem()
                {
                    Name = d.Name,
                    BTAddress = d.Addr,
                    IconBaseName = DeviceKinds.EquipmentTypeMatching(d.Type),
                }));

                // The chooser's list is replaced as a whole, not merged, so a refresh shows only
                // the newest scan.
                TapToPairViewModels.MultiDeviceList = tempDevice;
                EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapList", DataReporting.BuildOutput(foundDevices) } });
                OpenMultipleDevices();
            }
            else if (numDevices == 1)
            {
                // Single device: handled like a chooser selection, except that no SelectDevice
                // request is sent from here.
                var foundDevice = foundDevices[0];

                PairingItem device = new PairingItem
                {
                    Name = foundDevice.Name,
                    BTAddress = foundDevice.Addr,
                    IconBaseName = DeviceKinds.EquipmentTypeMatching(foundDevice.Type),
                };

                if (TapToPairViewModels.PairingList.Any(x => x.BTAddress == device.BTAddress))
                {
                    // Known device: the trailing placeholder is dropped and the existing row is
                    // moved to the end in Loading state.
                    TapToPairViewModels.PairingList.RemoveAt(TapToPairViewModels.PairingList.Count - 1);
                    var existingdevice = TapToPairViewModels.PairingList.FirstOrDefault(x => x.BTAddress == device.BTAddress);
                    TapToPairViewModels.PairingList.Remove(existingdevice);
                    existingdevice.Type = PairType.Loading;
                    TapToPairViewModels.PairingList.Add(existingdevice);
                }
                else
                {
                    // New device: it takes the placeholder's slot at the end of the list.
                    TapToPairViewModels.PairingList[TapToPairViewModels.PairingList.Count - 1] = device;
                    TapToPairViewModels.PairingList[TapToPairViewModels.PairingList.Count - 1].Type = PairType.Loading;
                }

                CloseMultipleDevices(TapToPairViewModels.PairingList.Count - 1);

                // 显示 ListBox 的滚动条并滚动到最新项
                PairinglistScrollLatest();
            }
        }

        private void PairCanceled(JObject obj)
        {
            var pairedDeviceInfo = obj["pairedDeviceInfo"];
            if (pairedDeviceInfo != null)
            {
                LogUtil.Logger.Info("PairCanceled: " + pairedDeviceInfo?.ToString());
                if (!string.IsNullOrEmpty(pairedDeviceInfo["btAddr"]?.ToString()))
                {
                    // Matches the first row with the reported address. Rows with no match, and
                    // messages without a non-empty btAddr, are only logged.
                    var item = TapToPairViewModels.PairingList.FirstOrDefault(x => x.BTAddress == pairedDeviceInfo["btAddr"]?.ToString());
                    LogUtil.Logger.Info("FoundDevices" + item?.ToString());

                    if (item != null)
                    {
                        // CancelEnd keeps the row shown as cancelled; it no longer counts as
                        // pairing for tap blocking or close confirmation.
                        item.Type = PairType.CancelEnd;
                        EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapCancelShow", 1 } });
                        // The cancelled row stays visible for 30 s and is then removed. The timer
                        // holds the row object, so it removes that row even if the row has moved,
                        // unless the row has since left CancelEnd.
                        DispatcherTimer timer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(30)
                        };
                        timer.Tick += (s, e) =>
                        {
                            timer.Stop();
                            if (item.Type == PairType.CancelEnd)
                                TapToPairViewModels.PairingList.Remove(item);
                        };
                        timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Applies a status notification (Loading, Success or Fail) to the row with the reported
        /// address. Only Success and Fail send telemetry.
        /// </summary>
        private void PairingInProgress(JObject obj, PairType Type)
        {
            var pairedDeviceInfo = obj["pairedDeviceInfo"];
            if (pairedDeviceInfo != null)
            {
                LogUtil.Logger.Info("PairingInProgress: " + pairedDeviceInfo?.ToString());
                if (!string.IsNullOrEmpty(pairedDeviceInfo["btAddr"]?.ToString()))
                {
                    // Matching is by address, first row wins; unmatched or address-less messages
                    // change nothing.
                    var item = TapToPairViewModels.PairingList.FirstOrDefault(x => x.BTAddress == pairedDeviceInfo["btAddr"]?.ToString());
                    LogUtil.Logger.Info("FoundDevices" + item?.ToString());
                    if (item != null)
                    {
                        item.Type = Type;
                        // Success is shown for 10 seconds and then the row becomes Connected.
                        // Unlike the cancel timer, this tick does not check the row's current
                        // type.
                        if (Type == PairType.Success)
                        {
                            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>() { { "Features.HardwareSettings.TaptopairOOBEGuildTapSuccess", 1 } });
                            DispatcherTimer timer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(10)
                            };
                            // The timer is a local variable; the tick handler stops it so it fires
                            // once.
                            timer.Tick += (s, e) =>
                            {
                                timer.Stop();
                                item.Type = PairType.Connected;
                            };
                            timer.Start();
                        }
                        else if (Type == PairType.Fail)
                        {
                            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object> { { "Features.HardwareSettings.TaptopairOOBEGuildTapFail", 1 } });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the unpair flow: closes the progress overlay, moves focus and removes the row only
        /// when the result is "success". A message without unPairResult is ignored and the overlay
        /// stays open.
        /// </summary>
        private void UnpairResult(JObject obj)
        {
            var result = obj["unPairResult"]?.ToString();
            if (result != null)
            {
                LogUtil.Logger.Info("unPairResult :" + result);
                PairingItem item = null;
                var pairedDeviceInfo = obj["pairedDeviceInfo"];
                if (pairedDeviceInfo != null)
                {
                    if (!string.IsNullOrEmpty(pairedDeviceInfo["btAddr"]?.ToString()))
                    {
                        item = TapToPairViewModels.PairingList.FirstOrDefault(x => x.BTAddress == pairedDeviceInfo["btAddr"]?.ToString());
                    }
                }

                // When the reported device has no row, the flow still ends: the remembered device
                // is cleared and focus falls back to the first row.
                if (item == null)
                {
                    CurrentBluetoothDevice = null;
                    CloseUnpairingMask();
                    return;
                }

                // The focus index comes from the remembered device, not from the reported address.
                var idx = TapToPairViewModels.PairingList
                    .Select((pairItem, idx) => new { pairItem, idx })
                    .FirstOrDefault(x => x.pairItem.BTAddress == CurrentBluetoothDevice.BTAddress)?.idx ?? -1;

                // Focus targets the row after the device's. Example: device at index 2 of 5 rows
                // gives CloseUnpairingMask(3). Focus is set before any removal below.
                if (TapToPairViewModels.PairingList.Count >= idx + 1)
                {
                    CloseUnpairingMask(idx + 1);
                }
                else
                {
                    CloseUnpairingMask(idx);
                }

                // Any other result value leaves the row in place.
                if (result == "success")
                {
                    TapToPairViewModels.PairingList.Remove(item);
                }

                CurrentBluetoothDevice = null;
            }
        }
    }
}
