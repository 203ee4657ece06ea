/*
 * Shows a modal consent prompt with a title, a body and two labelled buttons, and hands back the
 * button that ended it. ShowAsync hides any earlier prompt, builds a new instance and blocks in
 * ShowDialog. A button handler then writes the static result and hides the dialog, which ends
 * ShowDialog so ShowAsync can return that result. The result and the current dialog are static, so
 * one prompt is tracked at a time.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarneVel.ViewModel;
using Evritra.VantageService.Utilities;

namespace GarneVel.Views.Dialog
{
    public partial class ConsentDialog : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance: the constructor resets it to None, a button handler overwrites
        /// it, and ShowAsync reads it once ShowDialog returns.
        /// </summary>
        private static ContentDialogResult _result;
        private static ConsentDialog _dialog;
        /// <summary>
        /// Readonly, so only the init accessor below can assign it, and the button text is fixed
        /// once the object initializer finishes.
        /// </summary>
        private readonly string _primaryButtonText;
        private readonly string _secondaryButtonText;

        public string PrimaryButtonText
        {
            get => _primaryButtonText;
            init
            {
                if (_primaryButtonText == value)
                {
                    return;
                }

                _primaryButtonText = value;
                OnPropertyChanged(nameof(PrimaryButtonText));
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
                OnPropertyChanged(nameof(SecondaryButtonText));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private ConsentDialog()
        {
            InitializeComponent();
            _result = ContentDialogResult.None;
            Owner = Application.Current.MainWindow;
        }

        public static async Task<ContentDialogResult> ShowAsync(string title, string content, string primaryBtnText,
            string secondaryBtnText)
        {
            try
            {
                // Hides a prompt still on screen from an earlier call before the static reference
                // is replaced.
                CloseDialog();
                _dialog = new ConsentDialog
                {
                    Title = title,
                    Content = content,
                    PrimaryButtonText = primaryBtnText,
                    SecondaryButtonText = secondaryBtnText
                };
                _dialog.ShowDialog();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            // If ShowDialog returned without any button handler running, this is still the None
            // set by the constructor.
            return _result;
        }

        public static void CloseDialog()
        {
            // Hides the dialog but keeps the reference, so the next ShowAsync hides this same
            // instance again before replacing it.
            _dialog?.Hide();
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

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e)
        {
            _result = ContentDialogResult.Close;
            CloseDialog();
        }
    }
}
