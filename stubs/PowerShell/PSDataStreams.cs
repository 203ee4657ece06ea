// Stand-in for System.Management.Automation.PSDataStreams: the streams a pipeline writes besides its output. No cmdlet
// runs here, so nothing is written to them.
namespace System.Management.Automation
{
    public sealed class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }
}
