/*
 * Shows a modal confirmation window centred on its owner, with an optional icon and up to two
 * buttons, and returns the button that ended it. Show works synchronously: it hides any dialog it
 * still tracks, builds a new one whose layout properties follow from the arguments, and blocks in
 * ShowDialog. Each button handler records a result in a static field and hides the dialog. This
 * lets ShowDialog return, so Show can read that field.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using GarneVel.ViewModel;
using Evritra.VantageService.Utilities;

namespace GarneVel.Views.Dialog;

public partial class VantageConfirmationDialog : INotifyPropertyChanged
{
    private static ContentDialogResult _result;
    private static VantageConfirmationDialog _dialog;
    private readonly string _primaryButtonText;
    private readonly string _secondaryButtonText;
    private Visibility _iconVisibility;
    private Visibility _primaryButtonVisibility;
    private Visibility _secondaryButtonVisibility;
    private Thickness _contentMargin;

    /// <summary>
    /// Resets the shared result to None and takes the main window as owner, which the CenterOwner
    /// startup location in Show relies on.
    /// </summary>
    public VantageConfirmationDialog()
    {
        InitializeComponent();
        _result = ContentDialogResult.None;
        Owner = Application.Current.MainWindow;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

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

    public Visibility IconVisibility
    {
        get => _iconVisibility;
        set
        {
            if (_iconVisibility == value)
            {
                return;
            }

            _iconVisibility = value;
            OnPropertyChanged();
        }
    }

    public Visibility PrimaryButtonVisibility
    {
        get => _primaryButtonVisibility;
        set
        {
            // Same-value assignments are ignored, so setting Collapsed twice raises
            // PropertyChanged only once.
            if (value == _primaryButtonVisibility)
            {
                return;
            }

            _primaryButtonVisibility = value;
            OnPropertyChanged();
        }
    }

    public Visibility SecondaryButtonVisibility
    {
        get => _secondaryButtonVisibility;
        set
        {
            if (value == _secondaryButtonVisibility)
            {
                return;
            }

            _secondaryButtonVisibility = value;
            OnPropertyChanged();
        }
    }

    public Thickness ContentMargin
    {
        get => _contentMargin;
        set
        {
            // Thickness equality compares all four sides, so an identical margin raises no
            // notification.
            if (_contentMargin == value)
            {
                return;
            }

            _contentMargin = value;
            OnPropertyChanged();
        }
    }

    public static ContentDialogResult Show(string title, string content, string primaryBtnText, string secondaryBtnText,
        bool showIcon = false)
    {
        try
        {
            CloseDialog();
            // Button visibility follows the label: Show("T", "C", "OK", "") shows only the primary
            // button, because a null or empty label collapses its button. Without the icon the
            // content gets a 50-unit left margin; with it, the margin is zero on every side.
            _dialog = new VantageConfirmationDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = primaryBtnText,
                SecondaryButtonText = secondaryBtnText,
                IconVisibility = showIcon ? Visibility.Visible : Visibility.Collapsed,
                ContentMargin = showIcon ? new Thickness(0, 0, 0, 0) : new Thickness(50, 0, 0, 0),
                PrimaryButtonVisibility = string.IsNullOrEmpty(primaryBtnText) ? Visibility.Collapsed : Visibility.Visible,
                SecondaryButtonVisibility = string.IsNullOrEmpty(secondaryBtnText) ? Visibility.Collapsed : Visibility.Visible,
            };
            // Set before ShowDialog, because the startup location applies only when the window is
            // first shown. It centres the dialog over the Owner assigned in the constructor.
            _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _dialog.ShowDialog();
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, and the method still returns whatever the
            // static result holds.
            LogUtil.Logger.Error("Exception while show VantageConfirmation Dialog. ErrMsg: " + e.Message);
        }
            
        return _result;
    }

    public static void CloseDialog()
    {
        // Hides without clearing the reference, so the last dialog stays tracked until the next
        // Show replaces it.
        _dialog?.Hide();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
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
        // Records Close, distinct from Secondary, so the caller can tell the close button apart
        // from the secondary button.
        _result = ContentDialogResult.Close;
        CloseDialog();
    }
}
