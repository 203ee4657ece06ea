namespace VelleDex.IssueManager
{
    /// <summary>
    /// Base of the detection modules built into this addin (VelleDex.Module.*), made by name through ReflectionHelper.
    /// Each module implements IDetectionModule itself; calls through this base go to the module's own members.
    /// </summary>
    public abstract class DetectionInternalModule : IDetectionModule
    {
        public void Initialize() => ((IDetectionModule)this).Initialize();

        public string Handle_Detect_Issues(IssueTrackHandler trackhander) => ((IDetectionModule)this).Handle_Detect_Issues(trackhander);

        public string Handle_Fix_Issues(string issueJson) => ((IDetectionModule)this).Handle_Fix_Issues(issueJson);
    }
}
