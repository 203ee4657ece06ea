namespace VelleDex.IssueManager
{
    /// <summary>
    /// A detection module: a native module dll (through DetectionModuleWrapper) or a module of this addin. Detection
    /// reports each issue through the track handler; both calls answer JSON.
    /// </summary>
    public interface IDetectionModule
    {
        void Initialize();

        string Handle_Detect_Issues(IssueTrackHandler trackhander);

        string Handle_Fix_Issues(string issueJson);
    }
}
