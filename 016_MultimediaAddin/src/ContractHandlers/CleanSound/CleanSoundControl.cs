/*
 * Wraps a native audio-effects library behind a lazily created singleton that exposes effect mode,
 * ability, device type, reset and downlink noise suppression, and turns native exceptions into
 * fixed fallback values. Construction probes the ability once; if it is nonzero, it records the
 * device type and registers both a native callback and a CoreAudio endpoint notification client,
 * otherwise it registers neither. Both notification paths end in OnDeviceChanged, and the native
 * callback can also raise OnModeChanged. The CoreAudio path fires only when the re-read device
 * type differs from _lastKnownDeviceType. Every native call passes a null device ID.
 */
using System;
using System.Runtime.InteropServices;
using CoreAudioApi;
using CoreAudioApi.Interfaces;
using Evritra.VantageService.Utilities;

namespace MultimediaAddin.ContractHandlers.CleanSound
{
    /// <summary>
    /// Singleton that bridges the native "EvritraCleanSoundEffectsControl.dll".
    ///
    /// Change notifications come from two independent mechanisms fired on
    /// render endpoint changes:
    ///   1. The native DLL's own callback (registered via RenderRegCallback).
    ///   2. CoreAudio's IMMDeviceEnumerator.RegisterEndpointNotificationCallback.
    ///
    /// Both paths converge to OnDeviceChanged. The CoreAudio path only fires
    /// it when the device type differs from the last known one.
    /// </summary>
    public class CleanSoundControl
    {
        // ------------------------------------------------------------------ //
        // Native DLL imports
        // ------------------------------------------------------------------ //

        private const string DllName = "EvritraCleanSoundEffectsControl.dll";

        /// <summary>
        /// Each import uses the Cdecl convention and loads the library only from the assembly's own
        /// directory; the imports that take a string marshal the device ID as ANSI.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void RenderRegCallback(IntPtr cb);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderGetEffectMode(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderSetEffectMode(int mode, string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderGetAbilityByEndpoint(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderGetDeviceType(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderReset(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderGetDownlinkNoiseSupressionSupport(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderGetDownlinkNoiseSupressionStatus(string deviceID);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RenderSetDownlinkNoiseSupressionStatus(int status, string deviceID);

        // ------------------------------------------------------------------ //
        // Singleton
        // ------------------------------------------------------------------ //

        private static readonly object _lock = new object();
        /// <summary>
        /// Created on the first read of Instance and never replaced afterwards; _lock guards that
        /// creation.
        /// </summary>
        private static CleanSoundControl _instance;

        public static CleanSoundControl Instance
        {
            get
            {
                // The lock ensures only one instance is built even when first reads run
                // concurrently, which matters because the constructor runs native probes and
                // registers callbacks; the lock is taken on every read, not just the first.
                lock (_lock)
                    return _instance ?? (_instance = new CleanSoundControl());
            }
        }

        // ------------------------------------------------------------------ //
        // Public events
        // ------------------------------------------------------------------ //

        /// <summary>Fires when the render endpoint changes: on a native device
        /// callback, or when RenderGetDeviceType() returns a different value than
        /// the last known device type.</summary>
        public event Action OnDeviceChanged;

        /// <summary>Fires when the native callback reports an effect mode change.</summary>
        public event Action OnModeChanged;

        // ------------------------------------------------------------------ //
        // Private state
        // ------------------------------------------------------------------ //

        private bool _isSupported;
        /// <summary>
        /// Stays -1 until Initialize reads the real type, and HandleCoreAudioDeviceChange also
        /// stores -1 when the native read throws.
        /// </summary>
        private int  _lastKnownDeviceType = -1;

        // Keep strong references so the GC doesn't collect these.
        private NativeUICallback          _callbackDelegate;
        private GCHandle                  _callbackHandle;
        /// <summary>
        /// These fields keep the enumerator and the registered notification client referenced for
        /// the lifetime of the singleton.
        /// </summary>
        private MMDeviceEnumerator        _mmEnumerator;
        private DefaultDeviceWatcher      _deviceWatcher;

        private CleanSoundControl()
        {
            // Only Refresh changes _isSupported after this; the public methods still call the
            // native library when it is false.
            _isSupported = Initialize();
        }

        // ------------------------------------------------------------------ //
        // Initialisation
        // ------------------------------------------------------------------ //

        private bool Initialize()
        {
            try
            {
                // A zero ability ends initialization before any callback is registered, so this
                // instance raises no events unless Refresh later sees a nonzero ability.
                int ability = RenderGetAbilityByEndpoint(null);
                if (ability == 0)
                {
                    LogUtil.Logger.Info("CleanSound: no EvritraCleanSound APO found on default endpoint.");
                    return false;
                }

                // The type is read before the watchers are registered, so the first CoreAudio
                // notification compares against a real value rather than -1.
                _lastKnownDeviceType = RenderGetDeviceType(null);

                // If native registration throws, the catch below returns false and the CoreAudio
                // watcher is never registered; a CoreAudio failure is logged inside
                // RegisterCoreAudioWatcher and initialization still returns true.
                RegisterNativeCallback();
                RegisterCoreAudioWatcher();

                LogUtil.Logger.Info($"CleanSound: initialized, ability bitmask = 0x{ability:X}, deviceType={_lastKnownDeviceType}");
                return true;
            }
            catch (Exception ex)
            {
                // A missing library or entry point throws on the first native call, such as
                // DllNotFoundException, and ends up here, which leaves the instance marked
                // unsupported.
                LogUtil.Logger.Error("CleanSound: Initialize failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Register the native DLL's own UICallback.
        /// The delegate is kept in a field so the function pointer stays valid.
        /// </summary>
        private void RegisterNativeCallback()
        {
            // The delegate goes into a field before its pointer is taken, because the function
            // pointer alone does not keep the delegate alive; if the delegate were collected,
            // native calls through the pointer would fail.
            _callbackDelegate = OnNativeCallback;
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(_callbackDelegate);
            _callbackHandle = GCHandle.Alloc(ptr);
            GC.Collect();
            // Each call, including calls made from Refresh, creates a new delegate and registers a
            // new pointer with the native side.
            RenderRegCallback(ptr);
        }

        /// <summary>
        /// CoreAudio device-change path: registers an endpoint notification
        /// client that reports default render device changes.
        /// </summary>
        private void RegisterCoreAudioWatcher()
        {
            try
            {
                // The enumerator exists only after a successful ability probe; a failure here is
                // logged and swallowed, so the native callback registered just before stays
                // active.
                _mmEnumerator  = new MMDeviceEnumerator();
                _deviceWatcher = new DefaultDeviceWatcher(this);
                _mmEnumerator.RegisterEndpointNotificationCallback(_deviceWatcher);
                LogUtil.Logger.Info("CleanSound: CoreAudio endpoint notification registered");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: CoreAudio registration failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ //
        // Device-change helpers
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Called by the CoreAudio watcher when the default render device changes.
        /// Re-read deviceType; if it changed, fire OnDeviceChanged.
        /// </summary>
        internal void HandleCoreAudioDeviceChange()
        {
            // -1 stands in for a read that throws and then compares like any other value: with a
            // last known type of 2, a throwing read gives -1, fires OnDeviceChanged and stores -1,
            // and the next successful read of 2 fires again.
            int currentType = -1;
            try { currentType = RenderGetDeviceType(null); } catch { /* DLL gone */ }

            LogUtil.Logger.Info($"CleanSound: CoreAudio render endpoint changed, deviceType={currentType}, lastKnown={_lastKnownDeviceType}");

            // Only a changed type raises the event, so switching the default render device between
            // two endpoints of the same type is silent on this path.
            if (currentType != _lastKnownDeviceType)
            {
                _lastKnownDeviceType = currentType;
                // Subscribers run synchronously on the thread that delivered the CoreAudio
                // notification.
                OnDeviceChanged?.Invoke();
            }
        }

        /// <summary>
        /// Called by the native DLL's UICallback.
        /// msg "RenderGetEffectMode" = mode changed; any other
        /// content (or empty) = device changed.
        /// </summary>
        private void OnNativeCallback(IntPtr msg)
        {
            // msgStr starts empty, so a null pointer or a marshalling failure falls through to the
            // device-changed branch.
            string msgStr = string.Empty;
            try
            {
                if (msg != IntPtr.Zero)
                    msgStr = Marshal.PtrToStringAnsi(msg);
            }
            catch { /* ignore marshalling errors */ }

            LogUtil.Logger.Info("CleanSound: native callback received, msg=\"" + msgStr + "\"");

            // Subscriber exceptions are caught and logged here, so they do not propagate back into
            // the native caller.
            try
            {
                // The comparison ignores case, so "rendergeteffectmode" also counts as a mode
                // change; every other string, including an empty one, raises OnDeviceChanged.
                if (string.Equals(msgStr, "RenderGetEffectMode", StringComparison.OrdinalIgnoreCase))
                {
                    OnModeChanged?.Invoke();
                }
                else
                {
                    // Anything else means the endpoint identity changed.
                    LogUtil.Logger.Info("CleanSound: unexpected callback msg=\"" + msgStr + "\", firing OnDeviceChanged as fallback");
                    OnDeviceChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: OnNativeCallback exception: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ //
        // Public API
        // ------------------------------------------------------------------ //

        public bool IsSupported()
        {
            // Returns the result of the last probe, taken at construction or in Refresh; it does
            // not query the native side.
            return _isSupported;
        }

        /// <returns>Current effect mode, or -1 on error.</returns>
        public int GetEffectMode()
        {
            // The native value is returned unchanged and only an exception maps to -1, so callers
            // see -1 both for a thrown exception and for a native -1.
            try { return RenderGetEffectMode(null); }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetEffectMode failed: " + ex.Message);
                return -1;
            }
        }

        /// <param name="mode">Effect mode value.</param>
        /// <returns>true on success.</returns>
        public bool SetEffectMode(int mode)
        {
            try
            {
                // Only a native return of 1 gives true; for example, 0 gives false. The raw value
                // is logged either way.
                int ret = RenderSetEffectMode(mode, null);
                LogUtil.Logger.Info($"CleanSound: SetEffectMode({mode}) returned {ret}");
                return ret == 1;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: SetEffectMode failed: " + ex.Message);
                return false;
            }
        }

        /// <returns>Ability bitmask, or 0 on error.</returns>
        public int GetAbility()
        {
            // Unlike IsSupported, this queries the native side on every call and does not update
            // _isSupported.
            try { return RenderGetAbilityByEndpoint(null); }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetAbility failed: " + ex.Message);
                return 0;
            }
        }

        /// <returns>Device type, or -1 on error.</returns>
        public int GetDeviceType()
        {
            try { return RenderGetDeviceType(null); }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetDeviceType failed: " + ex.Message);
                return -1;
            }
        }

        public bool IsDownlinkNoiseSuppresionSupported()
        {
            // Only a native 1 maps to true; 0, any other value and any exception all yield false.
            try { return RenderGetDownlinkNoiseSupressionSupport(null) == 1; }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: IsDownlinkNoiseSuppresionSupported failed: " + ex.Message);
                return false;
            }
        }

        public bool GetDownlinkNoiseSuppresionStatus()
        {
            try { return RenderGetDownlinkNoiseSupressionStatus(null) == 1; }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetDownlinkNoiseSuppresionStatus failed: " + ex.Message);
                return false;
            }
        }

        public bool SetDownlinkNoiseSuppresionStatus(bool enabled)
        {
            try
            {
                // The bool is sent as 1 or 0, and success again means a native return of 1.
                return RenderSetDownlinkNoiseSupressionStatus(enabled ? 1 : 0, null) == 1;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: SetDownlinkNoiseSuppresionStatus failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-check ability; registers the native callback when support appears.
        /// </summary>
        public void Refresh()
        {
            try
            {
                // State changes only on a transition: unsupported to supported registers the
                // native callback, supported to unsupported just clears the flag, and an unchanged
                // result does nothing. Neither the CoreAudio watcher nor _lastKnownDeviceType is
                // touched here.
                bool newSupported = RenderGetAbilityByEndpoint(null) != 0;
                if (newSupported != _isSupported)
                {
                    _isSupported = newSupported;
                    if (_isSupported)
                        RegisterNativeCallback();
                    LogUtil.Logger.Info($"CleanSound: Refresh – supported changed to {_isSupported}");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: Refresh failed: " + ex.Message);
            }
        }

        public bool Reset()
        {
            try
            {
                // Returns true only when the native reset returns 1; this method raises no event
                // itself.
                int ret = RenderReset(null);
                LogUtil.Logger.Info($"CleanSound: Reset returned {ret}");
                return ret == 1;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: Reset failed: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------ //
        // Inner: CoreAudio device-change watcher
        // ------------------------------------------------------------------ //

        /// <summary>
        /// IMMNotificationClient implementation that filters CoreAudio endpoint
        /// events and forwards them to <see cref="HandleCoreAudioDeviceChange"/>.
        /// </summary>
        [ClassInterface(ClassInterfaceType.None)]
        private class DefaultDeviceWatcher : IMMNotificationClient
        {
            /// <summary>
            /// The owner reference routes each notification back to the singleton that registered
            /// this watcher.
            /// </summary>
            private readonly CleanSoundControl _owner;

            internal DefaultDeviceWatcher(CleanSoundControl owner) => _owner = owner;

            /// <summary>
            /// Capture-device changes return early. Render changes are forwarded for every role, so
            /// one default switch can call HandleCoreAudioDeviceChange several times; after the
            /// first call stores the new type, later calls that read the same type raise nothing.
            /// </summary>
            public void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId)
            {
                // Only render changes are of interest.
                if (flow != EDataFlow.eRender)
                    return;

                LogUtil.Logger.Info($"CleanSound: IMMNotificationClient.OnDefaultDeviceChanged flow={flow} role={role}");
                _owner.HandleCoreAudioDeviceChange();
            }

            /// <summary>
            /// These handlers are empty, so adding, removing or disabling a device reaches this
            /// class only when it also changes the default render device.
            /// </summary>
            public void OnDeviceStateChanged(string deviceId, EDeviceState newState) { }
            public void OnDeviceAdded(string pwstrDeviceId) { }
            public void OnDeviceRemoved(string deviceId) { }
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
        }

        // ------------------------------------------------------------------ //
        // Inner types
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Matches the native callback signature expected by the DLL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NativeUICallback(IntPtr msg);
    }
}
