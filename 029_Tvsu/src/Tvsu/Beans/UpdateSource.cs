namespace Tvsu.Beans
{
    /// <summary>Who asked for an update run: the addin itself, or a contract caller forcing it.</summary>
    public enum UpdateSource
    {
        SystemUpdate,
        SystemUpdateForContractForce,
    }
}
