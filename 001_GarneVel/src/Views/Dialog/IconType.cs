namespace GarneVel.Views.Dialog
{
    /// <summary>The icon a consent dialog shows beside its title.</summary>
    public enum IconType
    {
        None,
        Warning
    }
}
