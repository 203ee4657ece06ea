namespace SmartInteractAddin.PayloadTypes.Toast
{
    /// <summary>Where a message came from: raised on this machine or delivered from the server.</summary>
    public enum MessageSourceType
    {
        Local,
        Remote,
    }
}
