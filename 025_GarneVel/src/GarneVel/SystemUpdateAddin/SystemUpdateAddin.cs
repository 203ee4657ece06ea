namespace GarneVel.SystemUpdateAddin
{
    /// <summary>Addin-wide state: whether a scheduled update task has started its search and install.</summary>
    public static class SystemUpdateAddin
    {
        public static bool ExecuteUpdateTask { get; set; }
    }
}
