namespace GarneVel.Dependency
{
    /// <summary>Asks the service whether it is ready for the app's service package version.</summary>
    internal interface IDependencyRpcAgent
    {
        string GetIsDependencyReadyStatus(string appxSvcVersion);
    }
}
