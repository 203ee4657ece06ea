/*
 * Declares COM-visible interfaces for an audio service. These are a dual manager interface with
 * enable, profile, effect and graphic-EQ properties, and an endpoint and peripheral query
 * interface. An advanced interface handles callback and visualization registration. Two callback
 * interfaces are implemented by the caller and handed to RegisterCallback and
 * RegisterVisualizationCallback. Without ComImport these are managed definitions that COM reaches
 * through their GUIDs, and on the IUnknown-based ones the member order fixes the vtable layout.
 */
using System.Runtime.InteropServices;

namespace DolbyDAX
{
    [Guid("F8087644-3078-4BD0-877A-FBDAF19F6560")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDAXAdvanced
    {
        void RegisterCallback(IDolbyDAXEvent callback);
        void UnregisterCallback();
        /// <summary>
        /// With no MarshalAs, the out arrays use default COM array marshaling (SAFEARRAY), and the
        /// called side allocates them rather than the caller.
        /// </summary>
        void GetVisualizationData(out float[] gain, out float[] excitation);
        void RegisterVisualizationCallback(IDolbyDAXVisualizationEvent callback);
        void UnregisterVisualizationCallback();
        int GetAPIProcessID();
        void SetClientActive(int clientProcessID);
    }

    [Guid("81042F98-ED3F-4210-832E-28BB56A98EEB")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDAXEndpointIntelligence
    {
        /// <summary>
        /// Each property accessor is its own vtable slot, getter before setter, so a property takes
        /// one or two slots at its place in declaration order.
        /// </summary>
        int EndpointCount { get; }
        void GetEndpointData(int nIndex, out string friendlyName, out uint formFactor, out bool offloaded, out bool defaultDevice);
        int SelectedEndpoint { get; set; }
        int PeripheralCount { get; }
        void GetPeripheralData(int index, out string brand, out string model, out byte[] deviceBitmap);
        /// <summary>
        /// COM has no overloading, so the two SelectPeripheral methods occupy separate slots, and
        /// the two-argument form comes first.
        /// </summary>
        void SelectPeripheral(int endpointIndex, int periferalIndex);
        int GetSelectedPeripheral(int endpointIndex);
        void SelectPeripheral(int peripheralIndex);
    }

    [Guid("A2408C8E-3EF2-4D51-B09B-4E8FAD3CC6BA")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDAXEvent
    {
        void OnDolbyEnableChanged(bool newValue);
        void OnActiveProfileChanged(int newValue);
        void OnSurroundVirtualizerEnableChanged(int newValue);
        void OnDialogEnhancerEnableChanged(int newValue);
        void OnVolumeLevelerEnableChanged(int newValue);
        void OnBassEnhancerEnableChanged(int newValue);
        void OnGEQLevelsChanged(int[] newValue);
        void OnActiveEndpointChanged(int endpointIndex, bool add);
        void OnDefaultEndpointChanged(int endpointIndex);
        void OnDeviceModeChanged(int newValue);
    }

    /// <summary>
    /// Dual, so late-bound and script clients can reach these members through IDispatch as well as
    /// through the vtable.
    /// </summary>
    [Guid("07A0A475-115A-46F7-A018-C7FFBBC87E7F")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDolbyDAXManager
    {
        bool Initialize(string userName);
        bool DolbyEnable { get; set; }
        int ActiveProfile { get; set; }
        int SurroundVirtualizerEnable { get; set; }
        int DialogEnhancerEnable { get; set; }
        int VolumeLevelerEnable { get; set; }
        int BassEnhancerEnable { get; set; }
        int[] GEQLevels { get; set; }
        void ResetGEQ();
        string DAPVersion { get; }
        int DeviceMode { get; }
        int DeviceModeCount { get; }
        string GetDeviceModeName(int index);
        string GetDeviceModeIcon(int index);
        string OperatorInfo { get; }
        /// <summary>
        /// Reports thirteen capability values as shorts, one per out parameter in the order listed,
        /// so callers must supply all thirteen variables.
        /// </summary>
        void GetSystemCapabilities(out short MediaIntelligenceEnabled, out short VolumeLevelerEnabled, out short DialogEnchancerEnabled, out short VirtualBassEnabled, out short BassEnchancerEnabled, out short SpeakerVirtualizerEnabled, out short HeadphoneVirtualizerEnabled, out short GEQEnabled, out short IEQEnabled, out short AudioOptimizerEnabled, out short AudioRegulatorEnabled, out short SurroundDecoderEnabled, out short VolumeMaximizerEnabled);
    }

    [Guid("156AB8DE-D8FD-406E-910B-7ABC935F2E28")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDAXVisualizationEvent
    {
        void OnVisualizationChanged(float[] gains, float[] excitations);
    }
}
