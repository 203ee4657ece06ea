using System;
using System.Threading;
using Microsoft.Win32;

namespace GarneVel.CleanYourDevice
{
    /// <summary>
    /// Stand-in for the keyboard-lock program QuickClean starts (GarneVel.CleanYourDevice.exe, not in the repo):
    /// no keyboard is locked here; it records the lock where the addin reads it (HKCU\SOFTWARE\Evritra\QuickClean:
    /// StartTime, TotalTime in seconds), holds it for the seconds given as its argument, and prints it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int seconds) || seconds <= 0)
            {
                Console.Error.WriteLine("usage: GarneVel.CleanYourDevice.exe <seconds>");
                return 1;
            }

            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\QuickClean"))
            {
                key.SetValue("StartTime", DateTime.Now.ToString());
                key.SetValue("TotalTime", seconds);
            }
            Console.WriteLine("keyboard locked for " + seconds + " s");
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Console.WriteLine("keyboard unlocked");
            return 0;
        }
    }
}
