namespace GarneVel.Views.Dialog
{
    /// <summary>The button that closed a dialog.</summary>
    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary,
        Close
    }
}
