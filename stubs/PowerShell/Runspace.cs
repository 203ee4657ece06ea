// Stand-in for System.Management.Automation.Runspaces.Runspace: opened once, it takes pipelines and runs nothing.
namespace System.Management.Automation.Runspaces
{
    public class Runspace : IDisposable
    {
        public RunspaceState State { get; private set; } = RunspaceState.BeforeOpen;

        public void Open()
        {
            if (State != RunspaceState.BeforeOpen)
            {
                throw new InvalidOperationException("The runspace is " + State + ".");
            }
            State = RunspaceState.Opened;
        }

        public void Dispose()
        {
            State = RunspaceState.Closed;
        }
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed
    }
}
