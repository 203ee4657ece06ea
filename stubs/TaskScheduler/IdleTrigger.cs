// Stand-in for the TaskScheduler package's IdleTrigger: an IdleTrigger element in the task XML.
namespace Microsoft.Win32.TaskScheduler
{
    public class IdleTrigger : Trigger
    {
        public IdleTrigger() : base("IdleTrigger")
        {
        }

        public override TaskTriggerType TriggerType => TaskTriggerType.Idle;
    }
}
