namespace Tvsu.Engine
{
    /// <summary>When a request's value is replaced: only when it has none yet, or always.</summary>
    public enum ClientIdUpdateCondition
    {
        FirstTime,
        Always,
    }
}
