namespace CalmeZo.IssueManager
{
    /// <summary>
    /// The shell's theme setting: follow the system's, or light or dark.
    /// </summary>
    public enum ThemeMode
    {
        System,
        Light,
        Dark
    }
}
