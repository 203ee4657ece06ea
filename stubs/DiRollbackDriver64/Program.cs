// Stand-in for DiRollbackDriver64.exe, the tool that rolls a device back to its previous driver: no driver is touched.
// Each run's arguments (the hardware ID to roll back) are appended as one line to "rollbacks" in the folder named by
// the environment variable DIROLLBACK_FOLDER (default <temp>/Evritra/DiRollbackDriver64). The exit code is 0 (rolled
// back) unless the file "exitcode" in that folder holds another (1 bad parameter, 2 no such device, 3 no backup
// driver, 4 not administrator, 5 wrong bitness).
using System;
using System.IO;

namespace DiRollbackDriver64
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = Environment.GetEnvironmentVariable("DIROLLBACK_FOLDER");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "Evritra", "DiRollbackDriver64");
            }

            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "rollbacks"), string.Join(" ", args) + Environment.NewLine);

            var exitCodeFile = Path.Combine(folder, "exitcode");
            return File.Exists(exitCodeFile) && int.TryParse(File.ReadAllText(exitCodeFile).Trim(), out var code) ? code : 0;
        }
    }
}
