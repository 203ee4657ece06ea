/*
 * Watches the default multimedia microphone endpoint and reports its volume and mute changes as
 * text events. One shared instance comes from GetInstance, and its constructor routes the
 * ChangeCallback event into the inherited DispatchEvent. StartMonitor subscribes to NAudio's
 * volume notifications. Each notification is scaled, formatted as "mute,volume" and raised through
 * ChangeCallback. StopMonitor removes the subscription and disposes the device, and StartMonitor
 * runs it first.
 */
using NAudio.CoreAudioApi;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities;
using System;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class AudioClient : EventListener
    {
        public delegate void MicVolumeResponseHandler(long volume, long mute);
        public event EventHandler<string> ChangeCallback;

        private static AudioClient _instance;
        MMDevice _device;
        private AudioClient()
        {
            // Because the handler is DispatchEvent itself, the sender argument passed when
            // ChangeCallback is raised arrives there as the event name.
            this.ChangeCallback += new System.EventHandler<string>(DispatchEvent);
        }
        public static AudioClient GetInstance()
        {
            if (_instance == null) { _instance = new AudioClient();  }
            return _instance;
        }

        public void StartMonitor()
        {
            try
            {
                // Clears any earlier device first, so repeated starts do not leave an older
                // endpoint still subscribed.
                StopMonitor();

                MMDeviceEnumerator mmd = new MMDeviceEnumerator();
                _device = mmd.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                if (_device.AudioEndpointVolume != null)
                {
                    _device.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotificationDelegate;
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("AudioClient StartMonitor error " + ex.Message);
            }
        }

        private void OnVolumeNotificationDelegate(AudioVolumeNotificationData data)
        {
            // MasterVolume is a 0 to 1 scalar, turned into a percentage here: 0.5 while unmuted
            // gives volume 50 and mute 0.
            MicrophoneVolumeChange(data.MasterVolume * 100, data.Muted ? 1 : 0);
        }

        public void StopMonitor()
        {
            try
            {
                if (_device?.AudioEndpointVolume != null)
                {
                    _device.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotificationDelegate;
                }
                _device?.Dispose();
            }
            catch (Exception ex)
            {

                LogUtil.Logger.Error("AudioClient StopMonitor error " + ex.Message);
            }
        }

        private void MicrophoneVolumeChange(float volume, long mute)
        {
            // The payload puts the mute flag first and formats the volume with invariant culture,
            // so the decimal separator is a dot in every locale; 0.5 unmuted yields "0,50".
            this.ChangeCallback?.Invoke("ChangeCallback", $"{mute},{volume.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

    }
}
