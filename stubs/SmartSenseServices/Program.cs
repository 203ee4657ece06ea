// Stand-in for two device services this machine does not have: the intelligent cooling service (pipe
// com.evritra.its.pipe.setting, one 4-byte command a connection) and the smart sense service (pipe
// com.evritra.smartsense.settings, a 4-byte command id and one or two 4-byte values). Like the real services,
// each keeps its state in its key under HKLM\SYSTEM\CurrentControlSet\Services, where the addin reads it back;
// a machine with no state yet gets a device with every feature (seeded once). Each message is answered by one
// byte: 0 when done, 1 for a command it does not know.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;

namespace SmartSenseServices
{
    public static class Program
    {
        private const string Ic = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        private const string SmartSense = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters";
        private const string Hpd = SmartSense + @"\HPD";

        // Smart sense commands that set one value of the HPD key.
        private static readonly Dictionary<uint, string> HpdValues = new Dictionary<uint, string>
        {
            { 0x00070101, "Approach" }, { 0x00080101, "ApproachDistance" }, { 0x00090101, "PresentLeave" },
            { 0x000A0101, "LeaveWait" }, { 0x000D0101, "Video" }, { 0x000D0201, "CameraDetect" },
            { 0x000E0101, "AutoAdjust" }, { 0x00100101, "Global" }, { 0x00110101, "LeaveDistance" },
            { 0x00120101, "CameraAssist" }, { 0x00130101, "OverrideWindowsTimer" }, { 0x00140101, "Leave" },
            { 0x00150101, "LeaveTimer" }, { 0x00160101, "AT_setting" }, { 0x00170101, "AttentionTrackingTimer" },
            { 0x00180101, "AttentionTrackingAC" }, { 0x00190101, "AttentionTrackingDim" }, { 0x001A0101, "FaceSensing" },
            { 0x001C0101, "ApproachWithExtDisp" }, { 0x001D0101, "LeaveWithExtDisp" }, { 0x001E0101, "ADWithExtDisp" },
        };

        // Smart sense commands that set one value of the Parameters key.
        private static readonly Dictionary<uint, string> SmartSenseValues = new Dictionary<uint, string>
        {
            { 0x00010101, "SST" }, { 0x00050101, "BrowsingTime" }, { 0x00060101, "ScreenLock" },
        };

        private const uint EnableMode = 0x00040101;
        private const uint HpdReset = 0x000F0101;

        public static void Main(string[] args)
        {
            Seed();
            new Thread(() => Serve("com.evritra.its.pipe.setting", 4, HandleCooling)) { IsBackground = true }.Start();
            new Thread(() => Serve("com.evritra.smartsense.settings", 8, HandleSmartSense)) { IsBackground = true }.Start();
            Console.WriteLine("serving com.evritra.its.pipe.setting and com.evritra.smartsense.settings; Ctrl+C stops");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Serve(string pipeName, int minimumLength, Func<byte[], bool> handle)
        {
            var listening = Listen(pipeName);
            while (true)
            {
                listening.WaitForConnection();
                // The next caller finds a listener while this one is answered.
                using (var pipe = listening)
                {
                    listening = Listen(pipeName);
                    try
                    {
                        var message = ReadMessage(pipe, minimumLength);
                        if (message != null)
                        {
                            pipe.WriteByte(handle(message) ? (byte)0 : (byte)1);
                            pipe.Flush();
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static NamedPipeServerStream Listen(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        // Reads the command and its values: a smart sense mode message carries two values, the others one.
        private static byte[] ReadMessage(Stream pipe, int minimumLength)
        {
            var buffer = new byte[12];
            var length = 0;
            while (length < minimumLength || (length < 12 && BitConverter.ToUInt32(buffer, 0) == EnableMode && minimumLength == 8))
            {
                var read = pipe.Read(buffer, length, buffer.Length - length);
                if (read == 0)
                {
                    return null;
                }
                length += read;
            }
            Array.Resize(ref buffer, length);
            return buffer;
        }

        private static bool HandleCooling(byte[] message)
        {
            var command = BitConverter.ToUInt32(message, 0);
            switch (command)
            {
                case 10: case 11:
                    Set(Ic + "Dispatcher", "CurrentSetting", command == 10 ? 1 : 0);
                    return true;
                case 20: case 21:
                    Set(Ic + "SS", "Config", command == 20 ? 1 : 0);
                    return true;
                case 22: case 23:
                    Set(Ic + "BGPR", "CurrentSetting", command == 22 ? 2 : 1);
                    return true;
            }
            if (command < 500 || command > 509)
            {
                return false;
            }
            // 500-504 on mains, 505-509 on battery: cool on, cool off, then the modes 1 (eco), 2 (balanced), 3 (performance).
            var ac = command < 505;
            var step = (command - 500) % 5;
            var setting = step == 0 ? 0x00010000u : step == 1 ? 0u : step - 1;
            Set(Ic + "PSC", "Setting", unchecked((int)((ac ? 0x80000000u : 0u) | setting)));
            return true;
        }

        private static bool HandleSmartSense(byte[] message)
        {
            var command = BitConverter.ToUInt32(message, 0);
            var value = BitConverter.ToInt32(message, 4);
            if (command == EnableMode)
            {
                Set(SmartSense, "Mode" + value, BitConverter.ToInt32(message, 8));
                return true;
            }
            if (command == HpdReset)
            {
                SeedHpd();
                return true;
            }
            if (SmartSenseValues.TryGetValue(command, out var name))
            {
                Set(SmartSense, name, value);
                return true;
            }
            if (HpdValues.TryGetValue(command, out name))
            {
                Set(Hpd, name, value);
                return true;
            }
            return false;
        }

        private static void Set(string path, string name, int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
                // Mono writes a changed key to disk seconds later; the addin reads it as soon as the reply comes.
                key.Flush();
            }
        }

        // A device of the DYTC 5 generation with every cooling feature, smart sense and presence detection (HPD
        // interface 1), the first time it runs on this machine.
        private static void Seed()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Ic))
            {
                if (key != null)
                {
                    return;
                }
            }
            Set(Ic, "Gen", 7);
            Set(Ic, "DYTCVersion", 5);
            foreach (var feature in new[] { "CQL", "TIO", "FHP", "AMT", "MWS", "dGPUOFF", "BGPR", "SS" })
            {
                Set(Ic + feature, "Capability", 1);
            }
            Set(Ic + "MMC", "Capability", 7);
            Set(Ic + "MMC", "CurrentSetting", 2);
            Set(Ic + "PSC", "Capability", 0x0000000F);
            Set(Ic + "PSC", "Version", 2);
            Set(Ic + "SS", "Version", 2);
            Set(SmartSense, "Capability", 1);
            Set(SmartSense, "AutoKeyboardBacklightControl", 1);
            Set(@"SYSTEM\CurrentControlSet\Services\PMDriver", "Start", 1);
            SeedHpd();
        }

        // The presence detection settings as the device ships them.
        private static void SeedHpd()
        {
            Set(Hpd, "Version", 1);
            Set(Hpd, "Capability", 1);
            Set(Hpd, "Global", 1);
            Set(Hpd, "Approach", 1);
            Set(Hpd, "PresentLeave", 1);
            Set(Hpd, "LeaveWait", 2);
            Set(Hpd, "AutoAdjust", 1);
        }
    }
}
