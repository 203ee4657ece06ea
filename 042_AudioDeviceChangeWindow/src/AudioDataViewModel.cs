/*
 * Carries the issue kind and names that the notice window turns into its text.
 */
namespace AudioDeviceChangeWindow
{
    public class AudioDataViewModel
    {
        public AudioIssueType IssueType { get; set; }
        public string AppName { get; set; }
        public string AudioDeviceName { get; set; }
        public bool IsIconFocusable { get { return true; } }
    }
}
