// Stand-in for the camera devices (the video input devices DirectShow enumerates, and the privacy mode the
// camera driver keeps): no camera here. The cameras and their privacy mode live in the multimedia device-state
// file (see stubs/CoreAudioApi/AudioDeviceState.cs): camera.front.name (default "Integrated Camera"),
// camera.rear.name (absent by default), camera.<location>.privacy (0 off, 1 on; default 0).
using System.Collections.Generic;
using CoreAudioApi;

namespace DirectShowStandIn
{
    public static class VideoInputDevices
    {
        private static readonly string[] Locations = { "front", "rear" };

        /// <summary>
        /// Friendly name by location ("front", "rear") of each camera present.
        /// </summary>
        public static Dictionary<string, string> List()
        {
            var cameras = new Dictionary<string, string>();
            foreach (var location in Locations)
            {
                var name = AudioDeviceState.Get($"camera.{location}.name", location == "front" ? "Integrated Camera" : null);
                if (!string.IsNullOrEmpty(name))
                {
                    cameras[location] = name;
                }
            }

            return cameras;
        }

        public static int GetPrivacy(string location) => int.Parse(AudioDeviceState.Get($"camera.{location}.privacy", "0"));

        public static void SetPrivacy(string location, int state) => AudioDeviceState.Set($"camera.{location}.privacy", state.ToString());
    }
}
