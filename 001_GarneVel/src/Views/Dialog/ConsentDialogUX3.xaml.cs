/*
 * Shows a modal consent prompt with an optional icon and two labelled buttons, and returns whether
 * the primary, secondary or close button ended it. ShowAsync hides any prompt still tracked,
 * builds a new instance and blocks in ShowDialog. The title is centred when an icon is shown. A
 * button handler stores the choice in the static result and calls CloseDialog, whose Hide ends
 * ShowDialog. CloseDialog also drops the static reference, which turns IsDialogOpen false once a
 * choice is made.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ElbeVo;
using Evritra.VantageService.Utilities;
using System.ComponentModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using ContentDialogResult = GarneVel.Views.Dialog.ContentDialogResult;

namespace GarneVel.Views.Dialog
{
    public partial class ConsentDialogUX3 : INotifyPropertyChanged
    {
        private static ContentDialogResult _result;
        private static ConsentDialogUX3 _dialog;
        private readonly string _primaryButtonText;
        private readonly string _secondaryButtonText;
        private IconType _iconType;
        private HorizontalAlignment _titleHorizontalAlignment;

        /// <summary>
        /// True only while a dialog is tracked and on screen. After CloseDialog clears the
        /// reference it reads false, even before ShowAsync returns.
        /// </summary>
        public static bool IsDialogOpen => _dialog != null && _dialog.IsVisible;
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string PrimaryButtonText
        {
            get => _primaryButtonText;
            init
            {
                // An unchanged value skips both the assignment and the notification, for example a
                // null argument against the null default.
                if (_primaryButtonText == value)
                {
                    return;
                }

                _primaryButtonText = value;
                OnPropertyChanged();
            }
        }

        public string SecondaryButtonText
        {
            get => _secondaryButtonText;
            init
            {
                if (_secondaryButtonText == value)
                {
                    return;
                }

                _secondaryButtonText = value;
                OnPropertyChanged();
            }
        }

        public IconType IconType
        {
            get => _iconType;
            // Unlike the text properties, this setter has no equality check, so every assignment
            // raises PropertyChanged.
            set
            {
                _iconType = value;
                OnPropertyChanged();
            }
        }

        public HorizontalAlignment TitleHorizontalAlignment
        {
            get => _titleHorizontalAlignment;
            set
            {
                _titleHorizontalAlignment = value;
                OnPropertyChanged();
            }
        }

        private ConsentDialogUX3()
        {
            InitializeComponent();
            // Each dialog starts at None, so a close without any handler running reports None
            // rather than the previous call's choice.
            _result = ContentDialogResult.None;
            if (Application.Current != null) {
                Owner = Application.Current?.MainWindow;
            }
            else
            {
                if (Application.Current.Windows.Count > 0)
                {
                    Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(o => o.IsActive);
                }               
            }
        }

        public static async Task<ContentDialogResult> ShowAsync(string title, string content, string primaryBtnText,
            string secondaryBtnText, IconType iconType = IconType.None)
        {
            try
            {
                CloseDialog();
                // The object initializer runs after the constructor. The title stretches for
                // IconType.None and is centred for any other icon.
                _dialog = new ConsentDialogUX3
                {
                    Title = title,
                    Content = content,
                    IconType = iconType,
                    TitleHorizontalAlignment = iconType == IconType.None
                        ? HorizontalAlignment.Stretch
                        : HorizontalAlignment.Center,
                    PrimaryButtonText = primaryBtnText,
                    SecondaryButtonText = secondaryBtnText
                };
                _dialog.ShowDialog();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return _result;
        }

        public static void CloseDialog()
        {
            if (_dialog == null) {
                return;
            }
            _dialog.Hide();
            // Clearing the reference makes a second CloseDialog call return early and lets
            // IsDialogOpen report false.
            _dialog = null;
        }

        private void ContentDialog_PrimaryButtonClick(object sender, object args)
        {
            _result = ContentDialogResult.Primary;
            CloseDialog();
        }

        private void ContentDialog_SecondaryButtonClick(object sender, object args)
        {
            _result = ContentDialogResult.Secondary;
            CloseDialog();
        }

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e)
        {
            _result = ContentDialogResult.Close;
            CloseDialog();
        }
    }
}
