// Stand-in for System.Management.Automation.Runspaces.RunspaceFactory.
namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }
}
