// Stand-in for SUMessageBox.exe, the update dialog the system-update addin starts in the user's session: no window is
// shown. Each request (its command line: the SUMessageBoxRequest JSON) is appended as one line to "requests" in the
// folder named by the environment variable SUMESSAGEBOX_FOLDER (default <temp>/Evritra/SUMessageBox). The answer is
// the exit code: the file "answer" in that folder holds a Win32DialogResult name (OK_YES, Later, ...) or a number
// (the reboot dialog takes -4 as "restart now"); without it the answer is Later, which installs and restarts nothing.
using System;

namespace SUMessageBox
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var answer = RecordedRun.Answer(args, "SUMESSAGEBOX_FOLDER", "SUMessageBox", "requests", "answer");
            if (int.TryParse(answer, out var code))
            {
                return code;
            }

            return (int)(Enum.TryParse(answer, true, out Win32DialogResult result) ? result : Win32DialogResult.Later);
        }
    }
}
