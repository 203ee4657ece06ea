using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.CustomEvents.AudioMonitorEvent
{
    /// <summary>
    /// Audio endpoint changes from the Windows Core Audio device enumerator (IMMNotificationClient), fired as
    /// AudioDefaultDeviceChangedEvent, AudioDeviceAddedEvent, AudioDeviceRemovedEvent and
    /// AudioDeviceStateChangedEvent with the device id (and flow, role or state). Where there is no Core Audio
    /// (off Windows), Start logs the failure and nothing is fired.
    /// </summary>
    public class AudioMonitor : ICustomEventSource, AudioMonitor.IMMNotificationClient
    {
        private static readonly Lazy<AudioMonitor> InstanceLazy = new Lazy<AudioMonitor>(() => new AudioMonitor());
        private IMMDeviceEnumerator _enumerator;

        public static AudioMonitor Instance => InstanceLazy.Value;

        public void Start()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Logger.Warn("AudioMonitor: no Core Audio on this system; audio devices are not watched.");
                return;
            }

            try
            {
                _enumerator ??= (IMMDeviceEnumerator)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("BCDE0395-E52F-467C-8E3D-C4579291692E"), true));
                Marshal.ThrowExceptionForHR(_enumerator.RegisterEndpointNotificationCallback(this));
            }
            catch (Exception e)
            {
                Logger.Warn("AudioMonitor can't watch audio devices: " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                _enumerator?.UnregisterEndpointNotificationCallback(this);
            }
            catch (Exception e)
            {
                Logger.Warn("AudioMonitor stop: " + e.Message);
            }
        }

        private static int Fire(string name, object args)
        {
            Task.Run(() => EventHelper.FireCustomEvent(new Event { Name = name, EventArgs = JsonConvert.SerializeObject(args) }));
            return 0;
        }

        public int OnDeviceStateChanged(string deviceId, int newState) => Fire("AudioDeviceStateChangedEvent", new { deviceId, newState });

        public int OnDeviceAdded(string deviceId) => Fire("AudioDeviceAddedEvent", new { deviceId });

        public int OnDeviceRemoved(string deviceId) => Fire("AudioDeviceRemovedEvent", new { deviceId });

        public int OnDefaultDeviceChanged(int flow, int role, string defaultDeviceId) =>
            Fire("AudioDefaultDeviceChangedEvent", new { flow, role, deviceId = defaultDeviceId });

        public int OnPropertyValueChanged(string deviceId, PropertyKey key) => 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct PropertyKey
        {
            public Guid FormatId;
            public int PropertyId;
        }

        [ComImport, Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMMNotificationClient
        {
            [PreserveSig] int OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int newState);
            [PreserveSig] int OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
            [PreserveSig] int OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
            [PreserveSig] int OnDefaultDeviceChanged(int flow, int role, [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId);
            [PreserveSig] int OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId, PropertyKey key);
        }

        [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMMDeviceEnumerator
        {
            [PreserveSig] int EnumAudioEndpoints(int dataFlow, int stateMask, out IntPtr devices);
            [PreserveSig] int GetDefaultAudioEndpoint(int dataFlow, int role, out IntPtr endpoint);
            [PreserveSig] int GetDevice([MarshalAs(UnmanagedType.LPWStr)] string id, out IntPtr device);
            [PreserveSig] int RegisterEndpointNotificationCallback(IMMNotificationClient client);
            [PreserveSig] int UnregisterEndpointNotificationCallback(IMMNotificationClient client);
        }
    }
}
