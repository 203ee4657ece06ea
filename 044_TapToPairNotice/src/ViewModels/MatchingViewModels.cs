/*
 * Picks one screen for a matching window from a list of pairing items and redraws it whenever the
 * list or any item's Type changes. CheckAllTypes chooses the state, and each state method sets
 * CanOnTap and calls UpdateUI. UpdateUI collapses every panel and restores default texts, then
 * runs the method's action to reveal that state's own panels. Several states also send a "Show"
 * telemetry report and queue keyboard focus onto their main button. CurrentEmptyState remembers
 * which list-independent screen (empty, scanning, Bluetooth abnormality) was last shown, so a
 * ThemeCall refresh can redraw it. The window reference must exist before PairingList is assigned,
 * because assigning the list already renders a state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TapToPairNotice.ClassDefinition;
using TapToPairNotice.Helper;
using TapToPairNotice.Views;

namespace TapToPairNotice.ViewModels
{
    public class MatchingViewModels : INotifyPropertyChanged
    {
        #region 变更属性

        /// <summary>
        /// Every state method assigns this: true only for the empty, success and cancel-end
        /// screens, false for all others. The setter raises PropertyChanged on each assignment,
        /// even when the value is unchanged.
        /// </summary>
        private bool _canOnTap;
        public bool CanOnTap
        {
            get => _canOnTap;
            set
            {
                _canOnTap = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// 0 right after any UpdateUI call, then 1 for EmptyDisplay, 2 for DeviceScanning and 3 for
        /// DeviceBTAbnormality. CheckAllTypes(true) switches on these values to redraw the same
        /// screen, and 0 makes that redraw do nothing.
        /// </summary>
        private int _currentEmptyState;
        public int CurrentEmptyState
        {
            get => _currentEmptyState;
            set
            {
                _currentEmptyState = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True only while DeviceUnpair's screen is up. UpdateUI clears it, so showing any other
        /// state turns it off.
        /// </summary>
        private bool _unpairin;
        public bool Unpairing
        {
            get => _unpairin;
            set
            {
                _unpairin = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Raises PropertyChanged only when a different reference is assigned. CheckAllTypes sets
        /// it to the sole item when the list holds exactly one.
        /// </summary>
        private PairingItem _pairingCurrentItem;
        public PairingItem PairingCurrentItem
        {
            get => _pairingCurrentItem;
            set
            {
                if (_pairingCurrentItem != value)
                {
                    _pairingCurrentItem = value;
                    OnPropertyChanged();
                }
            }
        }

        private ObservableCollection<PairingItem> _pairingList { get; set; }
        /// <summary>
        /// Replacing the list moves the collection handler and every item's Type listener from the
        /// old list to the new one. CheckAllTypes runs after the field is swapped, so the screen
        /// reflects the new list's contents at once.
        /// </summary>
        public ObservableCollection<PairingItem> PairingList
        {
            get => _pairingList;
            set
            {
                if (_pairingList != value)
                {
                    if (_pairingList != null)
                    {
                        _pairingList.CollectionChanged -= PairingList_CollectionChanged;
                        Unsubscribe(_pairingList);
                    }

                    _pairingList = value;
                    //检查状态
                    CheckAllTypes();

                    if (_pairingList != null)
                    {
                        _pairingList.CollectionChanged += PairingList_CollectionChanged;
                        Subscribe(_pairingList);
                    }

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Keeps item listeners in step with membership: added items are hooked and removed items
        /// unhooked before the state is re-evaluated. For example, adding a second item switches
        /// the window to the multiple-devices view.
        /// </summary>
        private void PairingList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (PairingItem item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (PairingItem item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }

            CheckAllTypes();
        }

        private void Subscribe(IEnumerable<PairingItem> items)
        {
            foreach (var item in items)
                item.PropertyChanged += Item_PropertyChanged;
        }

        private void Unsubscribe(IEnumerable<PairingItem> items)
        {
            foreach (var item in items)
                item.PropertyChanged -= Item_PropertyChanged;
        }

        /// <summary>
        /// Only a change of Type can alter the chosen screen; every other item property change is
        /// ignored.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PairingItem.Type))
            {
                CheckAllTypes();
            }
        }

        #endregion

        #region 页面状态切换

        /// <summary>
        /// Each state method writes the window's controls directly through this reference, so it
        /// must be set before any state is drawn.
        /// </summary>
        private MatchingWindow matchingWindow;
        /// <summary>
        /// More than one item always wins and shows the multi-device view. Otherwise ThemeCall=true
        /// redraws the remembered empty-type screen instead of reading item types. A plain call
        /// maps a single item's Type to its screen, or shows the empty screen when the list is
        /// empty. Example: one item whose Type is Fail gives DeviceFail, and the same call with
        /// ThemeCall=true and CurrentEmptyState 2 gives DeviceScanning.
        /// </summary>
        public void CheckAllTypes(bool ThemeCall = false)
        {
            if (_pairingList.Count > 1)
            {
                CanOnTap = false;
                MultipleDevices();
            }
            else if (ThemeCall)
            {
                switch (CurrentEmptyState)
                {
                    case 1:
                        EmptyDisplay();
                        break;
                    case 2:
                        DeviceScanning();
                        break;
                    case 3:
                        DeviceBTAbnormality();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // A Type not listed below, such as Connected, matches the default case and leaves
                // the previous screen in place.
                if (PairingList.Count == 1)
                {
                    PairingCurrentItem = _pairingList[0];
                    switch (PairingList[0].Type)
                    {
                        case PairType.Identify:
                            DeviceIdentify();
                            break;
                        case PairType.Loading:
                            DeviceLoading();
                            break;
                        case PairType.Cancel:
                            DeviceCancel();
                            break;
                        case PairType.Success:
                            DeviceSuccess();
                            break;
                        case PairType.Fail:
                            DeviceFail();
                            break;
                        case PairType.CancelEnd:
                            DeviceCancelEnd();
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    EmptyDisplay();
                }
            }
        }
        /// <summary>
        /// Every screen goes through here, so each state only has to list what it shows. Anything
        /// it does not reveal stays collapsed.
        /// </summary>
        public void UpdateUI(Action updateAction)
        {
            // These resets happen before the action runs, so a state that needs CurrentEmptyState,
            // Unpairing or IsHyperlinkFocusable must set it inside its action, or the reset would
            // overwrite it.
            CurrentEmptyState = 0;
            Unpairing = false;
            matchingWindow.BottomDescription.IsHyperlinkFocusable = true;
            // 隐藏所有元素
            matchingWindow.IdentifySingleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.CancelEndSingleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SuccessSingleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.ScanningSingleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.FailSingleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.MultipleDevice.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceOperation.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceLoad.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceCancel.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceSuccess.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceScanning.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceUnpair.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceFail.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.SingleDeviceBTAbnormality.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.MultipleDeviceList.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.MatchPrompt.Visibility = System.Windows.Visibility.Collapsed;
            // Restores the default prompt and bottom-tip texts, so states that want BottomTip2 or
            // other wording override them in their action.
            matchingWindow.MatchPrompt.Text = string.Format(LanguageManager.Instance["MatchingWindow.PairingCompletionPrompt1"], Environment.NewLine);
            matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Collapsed;
            matchingWindow.BottomDescription.Format = LanguageManager.Instance["MatchingWindow.BottomTip1"];
            matchingWindow.SuccessButtons.Visibility = System.Windows.Visibility.Collapsed;

            // Runs last, so whatever the action sets takes effect on top of the blank, reset
            // layout.
            updateAction?.Invoke(); // 触发 UI 更新
        }

        /// <summary>
        /// Shown whenever the list has more than one item, whatever their types.
        /// </summary>
        private void MultipleDevices()
        {
            CanOnTap = false;
            UpdateUI(() =>
            {
                // 显示指定元素
                matchingWindow.MultipleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.MultipleDeviceList.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
            });
        }

        private void DeviceIdentify()
        {
            CanOnTap = false;
            // Sends a "Show" event with a single feature key set to 1 each time this screen is
            // entered. The other telemetry-reporting states follow the same pattern with their own
            // keys.
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCClickPairShow" , 1},
            });
            UpdateUI(() =>
            {
                matchingWindow.IdentifySingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceOperation.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                // Focus is queued at Loaded priority rather than set directly, so the button made
                // visible just above has been laid out and can accept focus.
                matchingWindow.PairButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.PairButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        private void DeviceLoading()
        {
            CanOnTap = false;
            UpdateUI(() =>
            {
                matchingWindow.IdentifySingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceOperation.Visibility = System.Windows.Visibility.Collapsed;
                matchingWindow.SingleDeviceLoad.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.LoadCancelButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.LoadCancelButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        //DeviceCancel
        private void DeviceCancel()
        {
            CanOnTap = false;
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCParingclickCancelShow" , 1},
            });
            UpdateUI(() =>
            {
                matchingWindow.IdentifySingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceCancel.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
            });
        }

        //取消配对成功
        private void DeviceCancelEnd()
        {
            CanOnTap = true;
            UpdateUI(() =>
            {
                matchingWindow.CancelEndSingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.MatchPrompt.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Format = LanguageManager.Instance["MatchingWindow.BottomTip2"];
            });
        }

        //DeviceSuccess
        private void DeviceSuccess()
        {
            CanOnTap = true;
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCpairSuccess" , 1},
            });
            UpdateUI(() =>
            {
                matchingWindow.SuccessSingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceSuccess.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.MatchPrompt.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Format = LanguageManager.Instance["MatchingWindow.BottomTip2"];
                matchingWindow.SuccessButtons.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.UnpairButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.UnpairButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }
        /// <summary>
        /// Public and never chosen by CheckAllTypes; the unpair screen stays until the next
        /// CheckAllTypes run or state call redraws the window.
        /// </summary>
        public void DeviceUnpair()
        {
            CanOnTap = false;
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCunpairprocess" , 1},
            });
            UpdateUI(() =>
            {
                // Set inside the action because UpdateUI clears Unpairing before running it.
                Unpairing = true;
                matchingWindow.IdentifySingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceUnpair.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
            });
        }

        //DeviceFail
        private void DeviceFail()
        {
            CanOnTap = false;
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCError" , 1},
            });
            UpdateUI(() =>
            {
                matchingWindow.FailSingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceFail.Visibility = System.Windows.Visibility.Visible;
                // FailCopywriting is shared with the Bluetooth-abnormality screen, so each of the
                // two states writes its own text.
                matchingWindow.FailCopywriting.Text = LanguageManager.Instance["MatchingWindow.PairFailed"];
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.PairFailButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.PairFailButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        //DeviceScanning
        public void DeviceScanning()
        {
            CanOnTap = false;
            UpdateUI(() =>
            {
                // Recorded after the reset so a later CheckAllTypes(true) can redraw the scanning
                // screen.
                CurrentEmptyState = 2;
                matchingWindow.ScanningSingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.SingleDeviceScanning.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Format = LanguageManager.Instance["MatchingWindow.BottomTip1"];
                matchingWindow.ScanningCancelButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.ScanningCancelButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        //蓝牙异常DeviceBTAbnormality
        public void DeviceBTAbnormality()
        {
            CanOnTap = false;
            EventBus.Instance.TelemetryLoggerReport("Show", new Dictionary<string, object>
            {
                {"Features.HardwareSettings.TaptopairADHOCNoBTFail" , 1},
            });
            UpdateUI(() =>
            {
                // Stops the bottom-tip hyperlink from taking focus on this screen only; UpdateUI
                // sets it back to true for every other state.
                matchingWindow.BottomDescription.IsHyperlinkFocusable = false;
                CurrentEmptyState = 3;
                matchingWindow.FailSingleDevice.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.FailCopywriting.Text = LanguageManager.Instance["MatchingWindow.BTAbnormality"];
                matchingWindow.SingleDeviceBTAbnormality.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BTTryAgainButton.Dispatcher.BeginInvoke(new Action(() => matchingWindow.BTTryAgainButton.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        //DeviceBlank(EmptyDisplay)空显示
        public void EmptyDisplay()
        {
            CanOnTap = true;
            UpdateUI(() =>
            {
                // Recorded after the reset so a later CheckAllTypes(true) redraws this empty
                // screen.
                CurrentEmptyState = 1;
                matchingWindow.MatchPrompt.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Visibility = System.Windows.Visibility.Visible;
                matchingWindow.BottomDescription.Format = LanguageManager.Instance["MatchingWindow.BottomTip2"];
            });
        }

        #endregion

        #region 构造函数与通知更新机制

        /// <summary>
        /// The window must be stored before PairingList is assigned: that setter calls
        /// CheckAllTypes, which draws the empty screen through matchingWindow.
        /// </summary>
        public MatchingViewModels(MatchingWindow _matchingWindow)
        {
            matchingWindow = _matchingWindow;
            PairingList = new ObservableCollection<PairingItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion
    }
}
