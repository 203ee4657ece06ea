// Stand-in for System.Management.Automation.Runspaces.Runspace: keeps, in memory, each command (name and parameters)
// a pipeline runs on it, and runs nothing.
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    public class Runspace : IDisposable
    {
        public RunspaceState State { get; private set; } = RunspaceState.BeforeOpen;

        /// <summary>The commands run on this runspace, in order, each with its parameters.</summary>
        public List<KeyValuePair<string, List<KeyValuePair<string, object>>>> History { get; } =
            new List<KeyValuePair<string, List<KeyValuePair<string, object>>>>();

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
