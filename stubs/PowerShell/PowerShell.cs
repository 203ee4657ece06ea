// Stand-in for System.Management.Automation.PowerShell: a pipeline of one command and its parameters, run on an open
// runspace, which records it; no cmdlet runs here, so no object comes back.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private string _command;
        private readonly List<KeyValuePair<string, object>> _parameters = new List<KeyValuePair<string, object>>();

        private PowerShell()
        {
        }

        public Runspace Runspace { get; set; }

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
            _parameters.Add(new KeyValuePair<string, object>(parameterName, value));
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
            Runspace.History.Add(new KeyValuePair<string, List<KeyValuePair<string, object>>>(_command, new List<KeyValuePair<string, object>>(_parameters)));
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }
}
