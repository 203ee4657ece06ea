/*
 * Declares app kinds (Desktop, UAP, None) and two ways of choosing an application.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    public enum AppType
    {
        Desktop = 0,
        UAP,
        None
    }

    public enum SelectApplicationMethod
    {
        Applications = 0,
        Files
    }
}
