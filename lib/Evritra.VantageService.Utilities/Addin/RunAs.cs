namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// Whose account an addin host runs under: the logged-on user, the system, or the user once setup has finished.
    /// </summary>
    public enum RunAs
    {
        User,
        System,
        AfterOOBE,
    }
}
