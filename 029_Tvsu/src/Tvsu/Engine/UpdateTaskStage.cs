namespace Tvsu.Engine
{
    /// <summary>
    /// Stage of the update task; a task is in exactly one of these at a time, starting from idle.
    /// </summary>
    public enum UpdateTaskStage
    {
        idle,
        checking,
        downloading,
        installing,
        manualchecking,
        cmdchecking,
    }
}
