/*
 * Keeps the main tap-to-pair view in step with a list of pairing items. Adding or removing items,
 * or changing any item's Type, runs CheckAllTypes. CheckAllTypes shows the list grid only when
 * items exist and shows both the continue and finish controls once any item reaches a finished
 * type. MultiDeviceList is only held and announced for binding; it never triggers that logic.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using TapToPairNotice.ClassDefinition;
using TapToPairNotice.Views;

namespace TapToPairNotice.ViewModels
{
    public class TapToPairViewModels : INotifyPropertyChanged
    {
        #region 变更事件
        /// <summary>
        /// CheckAllTypes always gives ContinueMatching and FinishVisibility the same value. Both
        /// setters raise PropertyChanged only when the value actually changes.
        /// </summary>
        private Visibility _continueMatching = Visibility.Collapsed;
        public Visibility ContinueMatching
        {
            get => _continueMatching;
            set
            {
                if (_continueMatching != value)
                {
                    _continueMatching = value;
                    OnPropertyChanged();
                }
            }
        }
        private Visibility _finishVisibility = Visibility.Collapsed;
        public Visibility FinishVisibility
        {
            get => _finishVisibility;
            set
            {
                if (_finishVisibility != value)
                {
                    _finishVisibility = value;
                    OnPropertyChanged();
                }
            }
        }

        private ObservableCollection<PairingItem> _pairingList { get; set; }
        /// <summary>
        /// Moves the collection handler and item Type listeners from the old list to the new one.
        /// Unlike the matching view model, replacing the list does not itself re-run CheckAllTypes;
        /// the next collection or Type change does.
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
        /// Unlike PairingList, neither this collection's contents nor its items are observed here,
        /// so its changes never reach CheckAllTypes.
        /// </summary>
        private ObservableCollection<PairingItem> _multiDeviceList { get; set; }
        public ObservableCollection<PairingItem> MultiDeviceList
        {
            get => _multiDeviceList;
            set
            {
                if (_multiDeviceList != value)
                {
                    _multiDeviceList = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Hooks added items and unhooks removed ones before re-evaluating the visibilities.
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
        /// Only Type changes can move an item into or out of a finished type, so other properties
        /// are ignored.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PairingItem.Type))
            {
                CheckAllTypes();
            }
        }

        #endregion

        #region 变更逻辑
        /// <summary>
        /// Success, Fail, Connected and CancelEnd count as finished. Items of types Loading and
        /// Success make both controls Visible, while a single Loading item leaves them Collapsed.
        /// An empty list also hides PairingListGrid.
        /// </summary>
        private void CheckAllTypes()
        {
            if (PairingList.Count > 0)
            {
                tapToPair.PairingListGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                tapToPair.PairingListGrid.Visibility = System.Windows.Visibility.Collapsed;
            }

            ContinueMatching = PairingList?.Any(item => item.Type == PairType.Success
            || item.Type == PairType.Fail || item.Type == PairType.Connected || item.Type == PairType.CancelEnd) == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            FinishVisibility = PairingList?.Any(item => item.Type == PairType.Success
            || item.Type == PairType.Fail || item.Type == PairType.Connected || item.Type == PairType.CancelEnd) == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        #endregion
        /// <summary>
        /// CheckAllTypes toggles PairingListGrid directly through this view reference.
        /// </summary>
        private TapToPair tapToPair;
        /// <summary>
        /// The view is stored first so that every CheckAllTypes call can reach PairingListGrid.
        /// </summary>
        public TapToPairViewModels(TapToPair _tapToPair)
        {
            tapToPair = _tapToPair;
            PairingList = new ObservableCollection<PairingItem>();
            MultiDeviceList = new ObservableCollection<PairingItem>();
        }

        #region 构造函数与通知更新机制
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion
    }
}
