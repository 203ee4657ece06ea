// Stand-in for WinRT Windows.Media.Devices.MediaDevice: the default audio capture endpoint and the selector of the
// capture endpoints, from the WinRT device-state file ("audioCapture").
namespace Windows.Media.Devices
{
    public enum AudioDeviceRole
    {
        Default,
    }

    public static class MediaDevice
    {
        public const string AudioCaptureSelector = "audioCapture";

        public static string GetDefaultAudioCaptureId(AudioDeviceRole role) => (string)WinRTDeviceState.Get("audioCapture")["default"];

        public static string GetAudioCaptureSelector() => AudioCaptureSelector;
    }
}
