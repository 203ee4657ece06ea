// Stand-in for the PM driver (PMDASL.PMDriver): the real one sends IOCTLs to a kernel driver of the
// keyboard/light hardware, which this machine does not have. This one answers as a built-in keyboard
// with a two-level backlight and automatic mode behind the multiple-light-control interface; the
// current level lives in a file under the temp folder, so what one process sets another reads back.
// It does not serve the older keyboard-backlight-control interface (0x998/0x999), so those IOCTLs fail.
using System;
using System.IO;

namespace PMDASL
{
    public class PMDriver
    {
        private const uint GetMultipleLightControl = 0x9A0;

        private const uint SetMultipleLightControl = 0x9A1;

        private const uint GetInterfaceVersionArg = 0x01000000;

        /// <summary>
        /// Present and enabled backlight (bit 0 of both fields), maximum level 2, automatic mode capable,
        /// UE version 1, extended interface generation.
        /// </summary>
        private const uint DeviceBits = (2u << 8) | (1u << 16) | (1u << 18) | (1u << 20) | (1u << 23) | (1u << 30);

        private static readonly object Sync = new object();

        private static readonly string StateFile = Path.Combine(Path.GetTempPath(), "Evritra", "pmdriver-backlight-level");

        public bool SendIOCTLToPMDriver(uint arg, ref uint outBuffer, uint ctlCode)
        {
            lock (Sync)
            {
                switch (ctlCode)
                {
                    case GetMultipleLightControl:
                        outBuffer = arg == GetInterfaceVersionArg ? 0 : DeviceBits | ReadLevel();
                        return true;
                    case SetMultipleLightControl:
                        var level = arg & 0x0F;
                        if (level > 3)
                        {
                            outBuffer = 0x80000000;
                            return true;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                        File.WriteAllText(StateFile, level.ToString());
                        outBuffer = 0;
                        return true;
                    default:
                        return false;
                }
            }
        }

        private static uint ReadLevel()
        {
            return File.Exists(StateFile) && uint.TryParse(File.ReadAllText(StateFile).Trim(), out var level) ? level : 0;
        }
    }
}
