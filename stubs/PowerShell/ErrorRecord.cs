// Stand-in for System.Management.Automation.ErrorRecord: an error written to the error stream, shown as its message.
namespace System.Management.Automation
{
    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }
}
