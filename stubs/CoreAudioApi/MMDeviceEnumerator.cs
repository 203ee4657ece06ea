// Stand-in for the core audio device enumerator (CoreAudioApi wrapper of IMMDeviceEnumerator): the default
// render and capture endpoints come from the audio device-state file; a registered notification client hears
// OnDefaultDeviceChanged when the file's default render endpoint (render.name, render.type) changes.
using System.Collections.Generic;
using System.IO;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
    public class MMDeviceEnumerator
    {
        private static readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();

        public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
        {
            return dataFlow == EDataFlow.eCapture
                ? new MMDevice("capture", AudioDeviceState.Get("capture.name", "Microphone Array"))
                : new MMDevice("render", AudioDeviceState.Get("render.name", "Speakers"));
        }

        public void RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            var file = AudioDeviceState.StateFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var last = RenderEndpoint();
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
            FileSystemEventHandler changed = (sender, e) =>
            {
                var current = RenderEndpoint();
                if (current != last)
                {
                    last = current;
                    client.OnDefaultDeviceChanged(EDataFlow.eRender, ERole.eConsole, current);
                }
            };
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.EnableRaisingEvents = true;
            lock (Watchers)
            {
                Watchers.Add(watcher);
            }
        }

        private static string RenderEndpoint() =>
            AudioDeviceState.Get("render.name", "Speakers") + "|" + AudioDeviceState.Get("render.type", "1");
    }

    public class MMDevice
    {
        internal MMDevice(string id, string friendlyName)
        {
            ID = id;
            DeviceFriendlyName = friendlyName;
        }

        public string ID { get; }

        public string DeviceFriendlyName { get; }

        /// <summary>
        /// The endpoint's driver settings, by name (absent: null), kept in the device-state file as
        /// "&lt;render|capture&gt;.&lt;name&gt;". The stand-in microphone offers modes, keyboard noise suppression, voice
        /// effect, automatic audio optimization and a mute key.
        /// </summary>
        public PropertyStore Properties => new PropertyStore(ID);
    }

    public class PropertyStore
    {
        private readonly string _endpoint;

        internal PropertyStore(string endpoint)
        {
            _endpoint = endpoint;
        }

        public string this[string name]
        {
            get => AudioDeviceState.Get(_endpoint + "." + name, _endpoint == "capture" && CaptureDefaults.TryGetValue(name, out var value) ? value : null);
            set => AudioDeviceState.Set(_endpoint + "." + name, value);
        }

        private static readonly Dictionary<string, string> CaptureDefaults = new Dictionary<string, string>
        {
            ["Modes"] = "Normal,OnlyMyVoice,MultipleVoices,VoiceRecognition",
            ["Mode"] = "Normal",
            ["KeyboardNoiseSuppression"] = "0",
            ["VoiceEffect"] = "1",
            ["AutomaticAudioOptimization"] = "0",
            ["MicMuteKey"] = "1",
        };
    }

    public enum EDataFlow
    {
        eRender,
        eCapture,
    }

    public enum ERole
    {
        eConsole,
        eCommunications,
    }

    public enum EDeviceState
    {
    }

    public struct PropertyKey
    {
    }
}
