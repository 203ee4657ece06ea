using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ServiceTests.Shared
{
    /// <summary>
    /// An X display for the WinForms programs a test class starts (a class fixture): the one the run has (DISPLAY),
    /// else an Xvfb server of its own, stopped when the class is done. It does not reset when its last client leaves:
    /// a program the next test starts at once would find it resetting and could not open the display.
    /// </summary>
    public sealed class XvfbDisplay : IDisposable
    {
        private readonly Process _xvfb;

        public XvfbDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }

            for (var number = 90 + Process.GetCurrentProcess().Id % 400; ; number++)
            {
                if (File.Exists("/tmp/.X11-unix/X" + number) || File.Exists("/tmp/.X" + number + "-lock"))
                {
                    continue;
                }

                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + number + " -noreset -screen 0 800x600x24") { UseShellExecute = false });
                for (var i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X" + number); i++)
                {
                    Thread.Sleep(100);
                }

                Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
                return;
            }
        }

        public void Dispose()
        {
            if (_xvfb != null)
            {
                _xvfb.Kill();
                _xvfb.WaitForExit();
                Environment.SetEnvironmentVariable("DISPLAY", null);
            }
        }
    }
}
