namespace Evritra.Modern.Contracts.OLED
{
    /// <summary>
    /// The display modes a Set-DisplaySettings request may carry beside its settings; the addin hands them to the
    /// display core unread, and no caller reads a member of them.
    /// </summary>
    public class DisplayModeList
    {
    }
}
