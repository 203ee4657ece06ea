// Stand-in for DiRollbackDriver64.exe, the tool that rolls a device back to its previous driver: no driver is touched.
// Each run's arguments (the hardware ID to roll back) are appended as one line to "rollbacks" in the folder named by
// the environment variable DIROLLBACK_FOLDER (default <temp>/Evritra/DiRollbackDriver64). The exit code is 0 (rolled
// back) unless the file "exitcode" in that folder holds another (1 bad parameter, 2 no such device, 3 no backup
// driver, 4 not administrator, 5 wrong bitness).
namespace DiRollbackDriver64
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return int.TryParse(RecordedRun.Answer(args, "DIROLLBACK_FOLDER", "DiRollbackDriver64", "rollbacks", "exitcode"), out var code) ? code : 0;
        }
    }
}
