// Stand-in device state for Windows core audio (no audio endpoints here): the audio device-state file
// (AUDIO_DEVICE_STATE, else Evritra/audio-devices.ini under the temp folder, lines "key=value"), shared with the
// native stand-ins in stubs/native. Keys: render.name, render.type (1 internal speaker, 2 headphone),
// capture.name, and the settings the drivers keep.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CoreAudioApi
{
    public static class AudioDeviceState
    {
        private static readonly object Sync = new object();

        public static string StateFile =>
            Environment.GetEnvironmentVariable("AUDIO_DEVICE_STATE") ?? Path.Combine(Path.GetTempPath(), "Evritra", "audio-devices.ini");

        public static string Get(string key, string fallback)
        {
            return Read().TryGetValue(key, out var value) ? value : fallback;
        }

        public static void Set(string key, string value)
        {
            lock (Sync)
            {
                var state = Read();
                state[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                File.WriteAllLines(StateFile, state.Select(p => p.Key + "=" + p.Value));
            }
        }

        private static Dictionary<string, string> Read()
        {
            lock (Sync)
            {
                var state = new Dictionary<string, string>();
                if (File.Exists(StateFile))
                {
                    foreach (var line in File.ReadAllLines(StateFile).Where(l => l.Contains("=")))
                    {
                        state[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }

                return state;
            }
        }
    }
}
