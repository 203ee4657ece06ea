// Stand-in for the Dolby DAX2/DAX3 COM servers (coclasses DAX2API, DAX3API): the switch and the active profile
// live in the Dolby device-state file; setting either calls back every registered IDolbyDAXEvent or IDAXEvent (the
// control object and the event object are separate instances, as with the COM server). Members no caller uses throw.
using System;
using System.Collections.Generic;

namespace DolbyDAX
{
    public abstract class DAXAPIStandIn : IDolbyDAXManager, IDolbyDAXAdvanced
    {
        private static readonly List<IDolbyDAXEvent> Callbacks = new List<IDolbyDAXEvent>();

        protected DAXAPIStandIn(string engine)
        {
            DolbyDeviceState.RequireEngine(engine);
        }

        public bool Initialize(string userName) => true;

        public bool DolbyEnable
        {
            get => DolbyDeviceState.Get("dolbyEnable", true);
            set
            {
                DolbyDeviceState.Set("dolbyEnable", value);
                Raise(e => e.OnDolbyEnableChanged(value));
            }
        }

        public int ActiveProfile
        {
            get => DolbyDeviceState.Get("activeProfile", 0);
            set
            {
                DolbyDeviceState.Set("activeProfile", value);
                Raise(e => e.OnActiveProfileChanged(value));
            }
        }

        /// <summary>
        /// Media intelligence and the enhancers are present; the virtualizers and the rest report absent.
        /// </summary>
        public void GetSystemCapabilities(out short MediaIntelligenceEnabled, out short VolumeLevelerEnabled, out short DialogEnchancerEnabled, out short VirtualBassEnabled, out short BassEnchancerEnabled, out short SpeakerVirtualizerEnabled, out short HeadphoneVirtualizerEnabled, out short GEQEnabled, out short IEQEnabled, out short AudioOptimizerEnabled, out short AudioRegulatorEnabled, out short SurroundDecoderEnabled, out short VolumeMaximizerEnabled)
        {
            MediaIntelligenceEnabled = DolbyDeviceState.Get<short>("mediaIntelligence", 1);
            VolumeLevelerEnabled = DialogEnchancerEnabled = BassEnchancerEnabled = GEQEnabled = 1;
            VirtualBassEnabled = SpeakerVirtualizerEnabled = HeadphoneVirtualizerEnabled = IEQEnabled = 0;
            AudioOptimizerEnabled = AudioRegulatorEnabled = SurroundDecoderEnabled = VolumeMaximizerEnabled = 0;
        }

        public void RegisterCallback(IDolbyDAXEvent callback)
        {
            lock (Callbacks)
            {
                Callbacks.Add(callback);
            }
        }

        public void UnregisterCallback()
        {
            lock (Callbacks)
            {
                Callbacks.Clear();
            }
        }

        private static void Raise(Action<IDolbyDAXEvent> call)
        {
            IDolbyDAXEvent[] callbacks;
            lock (Callbacks)
            {
                callbacks = Callbacks.ToArray();
            }

            foreach (var callback in callbacks)
            {
                call(callback);
            }
        }

        int IDolbyDAXManager.SurroundVirtualizerEnable { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        int IDolbyDAXManager.DialogEnhancerEnable { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        int IDolbyDAXManager.VolumeLevelerEnable { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        int IDolbyDAXManager.BassEnhancerEnable { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        int[] IDolbyDAXManager.GEQLevels { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        void IDolbyDAXManager.ResetGEQ() => throw new NotSupportedException();
        string IDolbyDAXManager.DAPVersion => throw new NotSupportedException();
        int IDolbyDAXManager.DeviceMode => throw new NotSupportedException();
        int IDolbyDAXManager.DeviceModeCount => throw new NotSupportedException();
        string IDolbyDAXManager.GetDeviceModeName(int index) => throw new NotSupportedException();
        string IDolbyDAXManager.GetDeviceModeIcon(int index) => throw new NotSupportedException();
        string IDolbyDAXManager.OperatorInfo => throw new NotSupportedException();
        void IDolbyDAXAdvanced.GetVisualizationData(out float[] gain, out float[] excitation) => throw new NotSupportedException();
        void IDolbyDAXAdvanced.RegisterVisualizationCallback(IDolbyDAXVisualizationEvent callback) => throw new NotSupportedException();
        void IDolbyDAXAdvanced.UnregisterVisualizationCallback() => throw new NotSupportedException();
        int IDolbyDAXAdvanced.GetAPIProcessID() => throw new NotSupportedException();
        void IDolbyDAXAdvanced.SetClientActive(int clientProcessID) => throw new NotSupportedException();
    }

    public class DAX2API : DAXAPIStandIn
    {
        public DAX2API() : base("DAX2")
        {
        }
    }
}

// DAX3's interop names the same server's interfaces IDAXManager, IDAXAdvanced and IDAXEvent (namespace DAX).
namespace DAX
{
    public interface IDAXEvent
    {
        void OnDolbyEnableChanged(bool newValue);
        void OnActiveProfileChanged(int newValue);
    }

    public interface IDAXManager
    {
        bool Initialize(string userName);
        bool DolbyEnable { get; set; }
        int ActiveProfile { get; set; }
        void GetSystemCapabilities(out short MediaIntelligenceEnabled, out short VolumeLevelerEnabled, out short DialogEnchancerEnabled, out short VirtualBassEnabled, out short BassEnchancerEnabled, out short SpeakerVirtualizerEnabled, out short HeadphoneVirtualizerEnabled, out short GEQEnabled, out short IEQEnabled, out short AudioOptimizerEnabled, out short AudioRegulatorEnabled, out short SurroundDecoderEnabled, out short VolumeMaximizerEnabled);
    }

    public interface IDAXAdvanced
    {
        void RegisterCallback(IDAXEvent callback);
    }

    public class DAX3API : DolbyDAX.DAXAPIStandIn, IDAXManager, IDAXAdvanced
    {
        public DAX3API() : base("DAX3")
        {
        }

        public void RegisterCallback(IDAXEvent callback) => RegisterCallback(new Forward(callback));

        private sealed class Forward : DolbyDAX.IDolbyDAXEvent
        {
            private readonly IDAXEvent _callback;

            public Forward(IDAXEvent callback) => _callback = callback;

            public void OnDolbyEnableChanged(bool newValue) => _callback.OnDolbyEnableChanged(newValue);
            public void OnActiveProfileChanged(int newValue) => _callback.OnActiveProfileChanged(newValue);
            public void OnSurroundVirtualizerEnableChanged(int newValue) { }
            public void OnDialogEnhancerEnableChanged(int newValue) { }
            public void OnVolumeLevelerEnableChanged(int newValue) { }
            public void OnBassEnhancerEnableChanged(int newValue) { }
            public void OnGEQLevelsChanged(int[] newValue) { }
            public void OnActiveEndpointChanged(int endpointIndex, bool add) { }
            public void OnDefaultEndpointChanged(int endpointIndex) { }
            public void OnDeviceModeChanged(int newValue) { }
        }
    }
}
