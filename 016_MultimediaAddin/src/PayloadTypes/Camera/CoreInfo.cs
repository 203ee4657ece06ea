namespace MultimediaAddin.PayloadTypes.Camera
{
    /// <summary>
    /// The multimedia core information that CoreInfoSingleton reads from coreinfo.xml beside the addin.
    /// </summary>
    public class CoreInfo
    {
    }
}
