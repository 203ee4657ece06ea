namespace SUMessageBox
{
    /// <summary>
    /// How the user answered the update dialog: SUMessageBox.exe's exit code. Callers name 1 also YES_OK and OK; the
    /// aliases stand before OK_YES so that Mono's ToString (a binary search of the values in declaration order) gives OK_YES.
    /// </summary>
    public enum Win32DialogResult
    {
        UnExpected = 0,
        YES_OK = OK_YES,
        OK = OK_YES,
        OK_YES = 1,
        NO_Cancel = 2,
        Close = 3,
        Later = 4,
        YES_OK_Cancel = 5,
        YES_OK_Later = 6,
        Timeout_Cancel = 7,
        Timeout_Later = 8,
        CanceledForDND = 9,
        Launch = 10,
        LaunchDone = 11,
        LaunchVUW = 12,
    }
}
