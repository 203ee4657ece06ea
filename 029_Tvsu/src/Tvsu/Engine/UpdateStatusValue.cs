namespace Tvsu.Engine
{
    /// <summary>Package states as replies report them (see UpateTaskListDataBase.GetStatusStringForResponse).</summary>
    public static class UpdateStatusValue
    {
        public const string Installing = "Installing";
    }
}
