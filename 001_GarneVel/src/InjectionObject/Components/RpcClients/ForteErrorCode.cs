namespace GarneVel.InjectionObject.Components.RpcClients
{
    /// <summary>The Forte client's last error; Unknown until a call has told otherwise.</summary>
    public enum ForteErrorCode
    {
        Unknown
    }
}
