// Stand-in for System.Management.Automation.PowerShell: a pipeline of one command and its parameters, run on an open
// runspace; no cmdlet runs here, so no object comes back and no error record is written to its streams.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private string _command;

        private PowerShell()
        {
        }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            _command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            if (_command == null)
            {
                throw new InvalidOperationException("A parameter needs a command.");
            }
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (Runspace == null || Runspace.State != RunspaceState.Opened)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            if (string.IsNullOrEmpty(_command))
            {
                throw new InvalidOperationException("No command to run.");
            }
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }
}
