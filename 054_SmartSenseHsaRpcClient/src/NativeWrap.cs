/*
 * Wraps a native SmartSense RPC client library behind one abstract API and, once, picks the
 * implementation whose P/Invoke declarations suit the running runtime and processor. The static
 * constructor stores that choice in ActualClient. Callers call HPDRpcClientInitialize to get a
 * native handle and register a change handler, then pass that handle to the getters, setters and
 * HPDRpcClientStartCallback. Most wrappers forward to a same-named native export, encode booleans
 * as 1 or 0 and enums as their numeric value, and route the returned status through ThrowIfError,
 * which raises a Win32Exception carrying system message text for any non-zero status. The stop and
 * close wrappers ignore the status.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SmartSenseHsaRpcClient;

/// <summary>
/// Holds the single client chosen for this process. The four concrete classes share
/// AbstractClient's contract and differ mainly in which library file and which native entry point
/// names they bind.
/// </summary>
internal static class NativeWrap
{
    /// <summary>
    /// Assigned once by the static constructor and never reassigned, since it is static readonly.
    /// All callers therefore share one instance, which means one HpdCallback delegate and one
    /// monitor-thread field for the whole process.
    /// </summary>
    internal static readonly AbstractClient ActualClient;

    /// <summary>
    /// Runs before the first access to any static member of NativeWrap. Only the class chosen here
    /// is ever called. P/Invoke resolves a library on the first call into it, so the other classes'
    /// DLLs are never loaded.
    /// </summary>
    static NativeWrap()
    {
        // Environment.Version reports the runtime version. .NET 6 and later report a major version
        // of 6 or more, while .NET Framework 4.x reports 4, so any net6+ process takes this branch
        // whatever its processor. The library file then has no architecture folder in its name.
        if (Environment.Version.Major >= 6)
        {
            ActualClient = new RPcClientNet6();
        }
        else
        {
            // ProcessArchitecture describes the process rather than the machine, so an x64 process
            // running under emulation on an Arm64 machine still takes this branch. Example: a
            // 32-bit .NET Framework process reports X86 here and Is64BitProcess false, and so gets
            // RPcClient86.
            if (RuntimeInformation.ProcessArchitecture is not Architecture.Arm64)
            {
                ActualClient = Environment.Is64BitProcess ? new RPcClient64() : new RPcClient86();
            }
            else
            {
                // Reached only on runtimes older than 6 when the process itself is Arm64. This
                // client loads the library from the arm64 folder.
                ActualClient = new RPcClientArm64();
            }
        }
    }

    /// <summary>
    /// Defines the operations every platform-specific client must provide, plus the shared error
    /// conversion. Subclasses call ThrowIfError on native status codes, and the handle returned by
    /// HPDRpcClientInitialize is passed back into every other abstract member.
    /// </summary>
    internal abstract class AbstractClient
    {
        /// <summary>
        /// The native side calls this with cdecl and passes one pointer-sized value. The shown
        /// subclasses wrap it so that the pointer is dropped and only the fact of the call reaches
        /// managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UpdateCallback(IntPtr setting);

        /// <summary>
        /// Receives a raw pointer and a byte count from native code. Reading it needs unsafe code,
        /// or Marshal.Copy into a managed array of length bytes; the pointer itself is not a
        /// managed array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void NativeResultCallback(byte* data, int length);

        /// <summary>
        /// CharSet.Unicode makes the marshaler pass the string as a UTF-16 pointer, and the cdecl
        /// attribute fixes how native code must call it. It is protected, so only subclasses can
        /// build instances of it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        protected unsafe delegate void SetStringValue(string value);

        /// <summary>
        /// Implementations set HpdCallback so that it calls onSettingUpdated, then obtain the
        /// native handle through rpcClient. This must run before HPDRpcClientStartCallback, which
        /// hands HpdCallback to native code.
        /// </summary>
        public abstract void HPDRpcClientInitialize(out IntPtr rpcClient, Action onSettingUpdated);
        /// <summary>
        /// Implementations start at most one live background thread per client instance and return
        /// at once. The native start call runs on that thread, not the caller's.
        /// </summary>
        public abstract void HPDRpcClientStartCallback(IntPtr rpcClient);
        /// <summary>
        /// The version arrives through the out parameter and is only meaningful when no exception
        /// is thrown.
        /// </summary>
        public abstract void GetHPDVersion(IntPtr rpcClient, out uint version);
        /// <summary>
        /// The native 64-bit capability value is converted to FeatureCapabilityType by an explicit
        /// cast, with no check that it names a defined member.
        /// </summary>
        public abstract void GetHPDCapability(IntPtr rpcClient, out FeatureCapabilityType featureCapabilityType);
        /// <summary>
        /// Fills twelve values in one native call. The order of the out parameters must match the
        /// native export position by position, since marshaling binds them by position, not by
        /// name.
        /// </summary>
        public abstract void GetHPDAllSetting(IntPtr clientHandle, out uint pCapacity, out uint pSensorType, out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust, out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist, out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled, out uint pFaceIdRegistered);
        /// <summary>
        /// Same as GetHPDAllSetting, with a thirteenth value, pEnabledYogaMode, appended last.
        /// </summary>
        public abstract void GetHPDAllSettingV2(IntPtr clientHandle, out uint pCapacity, out uint pSensorType, out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust, out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist, out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled, out uint pFaceIdRegistered, out uint pEnabledYogaMode);
        /// <summary>
        /// Forwards a single reset request for the handle. A non-zero native status becomes a
        /// Win32Exception.
        /// </summary>
        public abstract void ResetHPDAllSetting(IntPtr rpcClient);
        /// <summary>
        /// The boolean setters send true as 1 and false as 0, so the native side receives a uint
        /// rather than a marshaled bool.
        /// </summary>
        public abstract void SetHPDApproachEnabled(IntPtr rpcClient, bool enabled);
        /// <summary>
        /// The enum setters send the enum's numeric value cast to uint, so the native side must
        /// agree with the enum's numbering.
        /// </summary>
        public abstract void SetHPDApproachDistance(IntPtr rpcClient, ApproachDistanceType distance);
        public abstract void SetHPDApproachDistanceAutoAdjust(IntPtr rpcClient, bool enabled);
        public abstract void SetHPDPresenceLeaveEnabled(IntPtr rpcClient, bool enabled);
        /// <summary>
        /// The wait time is passed through unchanged, with no range check on the managed side.
        /// </summary>
        public abstract void SetHPDPresenceLeaveWaitTime(IntPtr rpcClient, uint waitTime);
        public abstract void SetHPDPresenceLeaveCameraAssist(IntPtr rpcClient, bool enabled);
        public abstract void SetHPDPresenceLeaveDistance(IntPtr rpcClient, PresenceLeaveDistanceType distance);
        public abstract void SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr rpcClient, bool enabled);
        public abstract void SetHPDVideoAutoPauseResume(IntPtr rpcClient, bool enabled);
        /// <summary>
        /// Sends the YogaModeType's numeric value, in the same way as the distance setters.
        /// </summary>
        public abstract void SetHPDEnabledYogaModeV2(IntPtr rpcClient, YogaModeType yogaMode);
        /// <summary>
        /// Implementations discard the native status, so stopping never throws because of a native
        /// failure.
        /// </summary>
        public abstract void HPDRpcClientStopCallback(IntPtr rpcClient);
        /// <summary>
        /// Like the stop call, closing ignores the native status. After it, the handle should not
        /// be passed to other members.
        /// </summary>
        public abstract void HPDRpcClientClose(IntPtr rpcClient);

        /// <summary>
        /// Set by HPDRpcClientInitialize and handed to native code by HPDRpcClientStartCallback.
        /// Keeping the delegate in a field of the statically held client keeps it reachable, so the
        /// garbage collector does not reclaim the function pointer given to native code. A delegate
        /// held only in a local could be collected while native code still uses it.
        /// </summary>
        protected UpdateCallback GpuocCallback;
        protected UpdateCallback HpdCallback;
        protected UpdateCallback SmaCallback;

        /// <summary>
        /// Sends a raw request buffer with its length. Results come back through the result
        /// delegate, which the caller supplies and must keep referenced for as long as native code
        /// may call it.
        /// </summary>
        public abstract void HandleNativeRequest(IntPtr rpcClient, byte[] request, NativeResultCallback result);

        /// <summary>
        /// Converts a native status into an exception. Zero passes silently; any other value
        /// throws, so callers of the wrappers only need to handle exceptions, not codes.
        /// </summary>
        protected void ThrowIfError(long l)
        {
            // Zero is the only success value here. Positive and negative non-zero statuses are
            // treated alike as failures.
            if (l != 0)
            {
                // The cast from long to int is unchecked by default and keeps the low 32 bits. For
                // example, 4294967295 becomes -1, and that int is both the exception's
                // NativeErrorCode and the code looked up for the message.
                throw new Win32Exception((int)l, FormatWin32Message((int)l));
            }
        }

        /// <summary>
        /// Looks up the system's message text for a code through FormatMessage, and returns a fixed
        /// fallback string when no message is found.
        /// </summary>
        private static string FormatWin32Message(int win32ErrorCode)
        {
            // The capacity of 1024 is the character limit passed to FormatMessage as nSize. Longer
            // messages are not returned, and the call then reports zero characters.
            var buffer = new StringBuilder(1024);

            // Tells FormatMessage to search the system message table, so no lpSource module handle
            // is needed; that is why IntPtr.Zero is passed below.
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

            // Passes 0 as the language id, letting FormatMessage use its default language search,
            // and null for arguments. On success it returns the number of characters written into
            // buffer.
            var size = NativeMethods.FormatMessage(
                FORMAT_MESSAGE_FROM_SYSTEM,
                IntPtr.Zero,
                win32ErrorCode,
                0,
                buffer,
                buffer.Capacity,
                null);
            // A return of 0 means no message was produced, whether because the code is unknown or
            // the buffer was too small.
            if (size != 0)
            {
                return buffer.ToString();
            }
            else
            {
                // Also returned when the code, after the int cast above, has no system message.
                // The exception then still carries the numeric code.
                return "Unrecognized Win32 error code";
            }
        }
        /// <summary>
        /// Kept private inside AbstractClient, so only FormatWin32Message reaches this import.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// CharSet.Unicode makes the marshaler bind the wide-character export and treat the
            /// StringBuilder as UTF-16. SetLastError records the thread's last error after the
            /// call, so Marshal.GetLastWin32Error can read it.
            /// </summary>
            [DllImport("Kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr[] Arguments);
        }

    }

    /// <summary>
    /// Client for 32-bit processes on runtimes older than 6. Every import names the library under
    /// the x86 folder.
    /// </summary>
    internal class RPcClient86 : AbstractClient
    {
        private Thread? _gpuOcMonitorThread;
        /// <summary>
        /// Tracks the thread that runs the native start-callback call, so repeated start requests
        /// while it is alive do not start a second thread.
        /// </summary>
        private Thread? _hpdMonitorThread;
        private Thread? _smaMonitorThread;


        /// <summary>
        /// Replaces HpdCallback even when the native initialization then fails, so a failed attempt
        /// still leaves the new handler installed.
        /// </summary>
        public override void HPDRpcClientInitialize(out IntPtr rpcClient, Action onSettingUpdated)
        {
            // The lambda ignores the pointer s that native code passes. onSettingUpdated therefore
            // carries no data, and current values have to be read again with the getters.
            HpdCallback = s => { onSettingUpdated(); };
            // IntPtr.Zero is passed as the callee. The native result is routed through
            // ThrowIfError, so a failed initialization throws.
            ThrowIfError(NativeMethods.HPDRpcClientInitialize(out rpcClient, IntPtr.Zero));
        }

        /// <summary>
        /// Safe to call again once a previous monitor thread has ended. A later call starts a fresh
        /// thread with whatever rpcClient it is given.
        /// </summary>
        public override void HPDRpcClientStartCallback(IntPtr rpcClient)
        {
            // Trace: when no thread exists, null != true holds and a thread starts. When the
            // thread has ended, false != true holds and a new one starts. Only while it is alive
            // does true != true fail and skip.
            if (_hpdMonitorThread?.IsAlive != true)
            {
                // IsBackground lets the process exit without waiting for this thread. The name
                // identifies it in debuggers and dumps.
                _hpdMonitorThread = new Thread(new ThreadStart(() =>
                {
                    // Any exception from the native call, including a failure to load the DLL or
                    // find the export, is caught here. The thread then just ends, and the returned
                    // status is not checked.
                    try
                    {
                        // HpdCallback is read when the thread runs. If HPDRpcClientInitialize has
                        // not been called, it is still null and a null function pointer is
                        // marshaled.
                        NativeMethods.HPDRpcClientStartCallback(rpcClient, HpdCallback);
                    }
                    catch (Exception)
                    {
                    }
                }))
                { Name = "HPDStateCallbackThread", IsBackground = true };
                // The caller returns at once; any time the native call takes is spent on this
                // background thread.
                _hpdMonitorThread.Start();
            }

        }

        /// <summary>
        /// Returns the native version through the out parameter; a non-zero status throws before
        /// the caller can use it.
        /// </summary>
        public override void GetHPDVersion(IntPtr rpcClient, out uint version)
        {
            ThrowIfError(NativeMethods.GetHPDVersion(rpcClient, out version));

        }

        /// <summary>
        /// Reads a 64-bit value because the import declares UInt64, then narrows it into the enum.
        /// </summary>
        public override void GetHPDCapability(IntPtr rpcClient, out FeatureCapabilityType featureCapabilityType)
        {
            ThrowIfError(NativeMethods.GetHPDCapability(rpcClient, out var capability));
            // Any bit pattern is accepted: casting an integer to an enum never checks that the
            // value is defined.
            featureCapabilityType = (FeatureCapabilityType)capability;
        }

        /// <summary>
        /// Pure pass-through. All twelve outs come straight from the native call, and a non-zero
        /// status throws instead of returning them.
        /// </summary>
        public override void GetHPDAllSetting(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSetting(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered
                )
            );
        }

        /// <summary>
        /// The thirteenth output, pEnabledYogaMode, is why this version exists apart from
        /// GetHPDAllSetting. The native V2 export must accept the extra pointer.
        /// </summary>
        public override void GetHPDAllSettingV2(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered, out uint pEnabledYogaMode)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSettingV2(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered,
                    out pEnabledYogaMode
                )
            );
        }

        /// <summary>
        /// One call resets every setting on the native side. Cached copies held elsewhere are not
        /// touched here.
        /// </summary>
        public override void ResetHPDAllSetting(IntPtr rpcClient)
        {
            ThrowIfError(NativeMethods.ResetHPDAllSetting(rpcClient));
        }

        public override void SetHPDApproachEnabled(IntPtr rpcClient, bool enabled)
        {
            // The ternary yields 1 or 0 before the uint cast, so the native side never sees any
            // other value for a boolean.
            ThrowIfError(NativeMethods.SetHPDApproachEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDApproachDistance(IntPtr rpcClient, ApproachDistanceType distance)
        {
            // Casts the enum to uint; a negative enum value would wrap to a large uint.
            ThrowIfError(NativeMethods.SetHPDApproachDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDApproachDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveEnabled(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveWaitTime(IntPtr rpcClient, uint waitTime)
        {
            // The value reaches the native side exactly as given, including 0 and uint.MaxValue.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveWaitTime(rpcClient, waitTime));
        }

        public override void SetHPDPresenceLeaveCameraAssist(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveCameraAssist(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveDistance(IntPtr rpcClient, PresenceLeaveDistanceType distance)
        {
            // Passes the numeric PresenceLeaveDistanceType. The import's parameter is named
            // enabled, but it receives this distance value.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDVideoAutoPauseResume(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDVideoAutoPauseResume(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDEnabledYogaModeV2(IntPtr rpcClient, YogaModeType yogaMode)
        {
            // Passes the numeric YogaModeType through the import parameter named enabled.
            ThrowIfError(NativeMethods.SetHPDEnabledYogaModeV2(rpcClient, (uint)yogaMode));
        }

        public override void HPDRpcClientStopCallback(IntPtr rpcClient)
        {
            // Ignores the long status, so this wrapper returns normally whatever the native call
            // reports.
            NativeMethods.HPDRpcClientStopCallback(rpcClient);
        }

        public override void HPDRpcClientClose(IntPtr rpcClient)
        {
            // With one argument, overload resolution picks the single-parameter HPDRpcClientClose
            // import, not the one that also takes a uint.
            NativeMethods.HPDRpcClientClose(rpcClient);
        }

        public override void HandleNativeRequest(IntPtr rpcClient, byte[] request, NativeResultCallback result)
        {
            // A null request throws NullReferenceException at request.Length before any native
            // call. The byte array is blittable, so it is pinned and passed as a pointer to its
            // first element for the duration of the call. The int status widens to long for
            // ThrowIfError.
            ThrowIfError(NativeMethods.HandleRpcRequest(rpcClient, request, request.Length, result));
        }

        /// <summary>
        /// Imports from the x86 build. With no CallingConvention set, these use the platform
        /// default, which on x86 is stdcall; only HandleRpcRequest is declared cdecl.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// Matches the path in each DllImport below. The attributes repeat the literal rather
            /// than naming this constant, so editing it alone changes no binding.
            /// </summary>
            internal const string NativeDllName = @"x86\SmartSenseRpcClient.dll";
            /// <summary>
            /// Initialize the RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="callee">callee</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientInitialize(out IntPtr clientHandle, IntPtr callee);

            /// <summary>
            /// Start callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="updateCallback">Callback</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStartCallback(IntPtr clientHandle,
                UpdateCallback updateCallback);

            /// <summary>
            /// Stop callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStopCallback(IntPtr clientHandle);

            /// <summary>
            /// Get RPC version
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="pVersion">Version</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDVersion(IntPtr clientHandle, out uint pVersion);

            /// <summary>
            /// Get capability 
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="capability">Capability</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDCapability(IntPtr clientHandle, out UInt64 capability);

            /// <summary>
            /// All setting
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSetting(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered);

            /// <summary>
            /// Declares the thirteen-output export used by GetHPDAllSettingV2, in the same
            /// positional order as the wrapper.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSettingV2(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered,
                out uint pEnabledYogaMode
            );

            /// <summary>
            /// Reset all settings
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long ResetHPDAllSetting(IntPtr clientHandle);

            /// <summary>
            /// Receives 1 or 0 from SetHPDApproachEnabled.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachEnabled(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Shares the export name HPDRpcClientClose with the one-parameter declaration below.
            /// C# overloading keeps both, and the wrapper calls the one-parameter form.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle, uint enabled);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistance(IntPtr clientHandle, uint distance);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveEnabled(IntPtr clientHandle, uint enabled);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveWaitTime(IntPtr clientHandle, uint waitTime);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveCameraAssist(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Carries the numeric distance from SetHPDPresenceLeaveDistance, even though the
            /// parameter is named enabled.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistance(IntPtr clientHandle, uint enabled);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDVideoAutoPauseResume(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Carries the YogaModeType value from SetHPDEnabledYogaModeV2.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDEnabledYogaModeV2(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Close RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle);


            /// <summary>
            /// Free memory
            /// </summary>
            /// <param name="ptr">Memeory</param>
            [DllImport("x86\\SmartSenseRpcClient.dll")]
            public static extern void HPDFree(IntPtr ptr);

            /// <summary>
            /// Without an EntryPoint, the export looked up is HandleRpcRequest itself, whereas the
            /// Net6 and Arm64 classes bind this same method to an export named HandleRequest. Cdecl
            /// is set explicitly, which matters on x86.
            /// </summary>
            [DllImport("x86\\SmartSenseRpcClient.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern int HandleRpcRequest(IntPtr ptr, byte[] request, int length, NativeResultCallback result);
        }
    }

    /// <summary>
    /// Client for 64-bit x64 processes on runtimes older than 6. Its logic matches RPcClient86, but
    /// every import names the x64 folder.
    /// </summary>
    internal class RPcClient64 : AbstractClient
    {
        private Thread? _gpuOcMonitorThread;
        /// <summary>
        /// Same role as in the x86 class: guards against a second live monitor thread for this
        /// instance.
        /// </summary>
        private Thread? _hpdMonitorThread;
        private Thread? _smaMonitorThread;

        /// <summary>
        /// Installs the change handler before the native initialization, so HpdCallback is replaced
        /// even if initialization throws.
        /// </summary>
        public override void HPDRpcClientInitialize(out IntPtr rpcClient, Action onSettingUpdated)
        {
            // The lambda drops the native pointer argument, so the handler learns only that
            // something changed.
            HpdCallback = s => { onSettingUpdated(); };
            // IntPtr.Zero is passed as callee, and a non-zero status throws through ThrowIfError.
            ThrowIfError(NativeMethods.HPDRpcClientInitialize(out rpcClient, IntPtr.Zero));
        }

        /// <summary>
        /// Starts one background thread that passes HpdCallback to native code.
        /// HPDRpcClientInitialize must run first so that the delegate is not null.
        /// </summary>
        public override void HPDRpcClientStartCallback(IntPtr rpcClient)
        {
            // Starts a thread when none exists or the previous one has ended, and does nothing
            // while one is alive.
            if (_hpdMonitorThread?.IsAlive != true)
            {
                _hpdMonitorThread = new Thread(new ThreadStart(() =>
                {
                    // Exceptions and the native status are both dropped, so a failed start is not
                    // visible to the caller.
                    try
                    {
                        NativeMethods.HPDRpcClientStartCallback(rpcClient, HpdCallback);
                    }
                    catch (Exception)
                    {
                    }
                }))
                { Name = "HPDStateCallbackThread", IsBackground = true };
                _hpdMonitorThread.Start();
            }
        }

        public override void GetHPDVersion(IntPtr rpcClient, out uint version)
        {
            ThrowIfError(NativeMethods.GetHPDVersion(rpcClient, out version));
        }

        /// <summary>
        /// The same unchecked narrowing from UInt64 to the enum as in the x86 class.
        /// </summary>
        public override void GetHPDCapability(IntPtr rpcClient, out FeatureCapabilityType featureCapabilityType)
        {
            ThrowIfError(NativeMethods.GetHPDCapability(rpcClient, out var capability));
            featureCapabilityType = (FeatureCapabilityType)capability;
        }

        /// <summary>
        /// Forwards the twelve outputs in native order; nothing is converted.
        /// </summary>
        public override void GetHPDAllSetting(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSetting(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered
                )
            );
        }

        /// <summary>
        /// Thirteen outputs, with the yoga mode last.
        /// </summary>
        public override void GetHPDAllSettingV2(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered, out uint pEnabledYogaMode)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSettingV2(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered,
                    out pEnabledYogaMode
                )
            );
        }

        public override void ResetHPDAllSetting(IntPtr rpcClient)
        {
            ThrowIfError(NativeMethods.ResetHPDAllSetting(rpcClient));
        }

        public override void SetHPDApproachEnabled(IntPtr rpcClient, bool enabled)
        {
            // true is sent as 1 and false as 0.
            ThrowIfError(NativeMethods.SetHPDApproachEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDApproachDistance(IntPtr rpcClient, ApproachDistanceType distance)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDApproachDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveEnabled(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveWaitTime(IntPtr rpcClient, uint waitTime)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveWaitTime(rpcClient, waitTime));
        }

        public override void SetHPDPresenceLeaveCameraAssist(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveCameraAssist(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveDistance(IntPtr rpcClient, PresenceLeaveDistanceType distance)
        {
            // The distance enum's number is sent unchanged.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDVideoAutoPauseResume(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDVideoAutoPauseResume(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDEnabledYogaModeV2(IntPtr rpcClient, YogaModeType yogaMode)
        {
            // The yoga mode enum's number is sent unchanged.
            ThrowIfError(NativeMethods.SetHPDEnabledYogaModeV2(rpcClient, (uint)yogaMode));
        }

        public override void HPDRpcClientStopCallback(IntPtr rpcClient)
        {
            // The native status is discarded.
            NativeMethods.HPDRpcClientStopCallback(rpcClient);
        }

        public override void HPDRpcClientClose(IntPtr rpcClient)
        {
            // Binds to the one-parameter close import; the status is discarded.
            NativeMethods.HPDRpcClientClose(rpcClient);
        }

        public override void HandleNativeRequest(IntPtr rpcClient, byte[] request, NativeResultCallback result)
        {
            // The request array is pinned for the call and its Length is sent as the byte count. A
            // null array throws before reaching native code.
            ThrowIfError(NativeMethods.HandleRpcRequest(rpcClient, request, request.Length, result));
        }

        /// <summary>
        /// On x64 there is one calling convention, so these imports bind the same way with or
        /// without a CallingConvention setting.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// Names the same path as the attributes below, which do not reference it.
            /// </summary>
            internal const string NativeDllName = @"x64\SmartSenseRpcClient.dll";
            /// <summary>
            /// Initialize the RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="callee">callee</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientInitialize(out IntPtr clientHandle, IntPtr callee);

            /// <summary>
            /// Start callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="updateCallback">Callback</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStartCallback(IntPtr clientHandle,
                UpdateCallback updateCallback);

            /// <summary>
            /// Stop callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStopCallback(IntPtr clientHandle);

            /// <summary>
            /// Get RPC version
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="pVersion">Version</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDVersion(IntPtr clientHandle, out uint pVersion);

            /// <summary>
            /// Get capability 
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="capability">Capability</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDCapability(IntPtr clientHandle, out UInt64 capability);

            /// <summary>
            /// All setting
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSetting(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered);

            /// <summary>
            /// Thirteen-output declaration matching GetHPDAllSettingV2.
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSettingV2(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered,
                out uint pEnabledYogaMode
            );

            /// <summary>
            /// Reset all settings
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long ResetHPDAllSetting(IntPtr clientHandle);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachEnabled(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Same export name as the one-parameter close below; the wrapper resolves to the other
            /// overload.
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle, uint enabled);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistance(IntPtr clientHandle, uint distance);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveEnabled(IntPtr clientHandle, uint enabled);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveWaitTime(IntPtr clientHandle, uint waitTime);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveCameraAssist(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The parameter named enabled receives the presence-leave distance number.
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistance(IntPtr clientHandle, uint enabled);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDVideoAutoPauseResume(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The parameter named enabled receives the yoga mode number.
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDEnabledYogaModeV2(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Close RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle);

            /// <summary>
            /// Free memory
            /// </summary>
            /// <param name="ptr">Memeory</param>
            [DllImport("x64\\SmartSenseRpcClient.dll")]
            public static extern void HPDFree(IntPtr ptr);

            /// <summary>
            /// No EntryPoint is given, so the export name looked up is HandleRpcRequest.
            /// </summary>
            [DllImport("x64\\SmartSenseRpcClient.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern int HandleRpcRequest(IntPtr ptr, byte[] request, int length, NativeResultCallback result);
        }
    }

    /// <summary>
    /// Client used on any processor when the runtime version is 6 or higher. It loads the library
    /// by bare file name instead of an architecture folder.
    /// </summary>
    internal class RPcClientNet6 : AbstractClient
    {
        private Thread? _gpuOcMonitorThread;
        /// <summary>
        /// Guards against starting a second live monitor thread on this instance.
        /// </summary>
        private Thread? _hpdMonitorThread;
        private Thread? _smaMonitorThread;

        /// <summary>
        /// Installs HpdCallback first, then initializes the native client; a non-zero status
        /// throws.
        /// </summary>
        public override void HPDRpcClientInitialize(out IntPtr rpcClient, Action onSettingUpdated)
        {
            // Drops the pointer passed by native code and only signals the change.
            HpdCallback = s => { onSettingUpdated(); };
            ThrowIfError(NativeMethods.HPDRpcClientInitialize(out rpcClient, IntPtr.Zero));
        }

        /// <summary>
        /// Runs the native start call on a named background thread so the caller does not wait for
        /// it.
        /// </summary>
        public override void HPDRpcClientStartCallback(IntPtr rpcClient)
        {
            // The same null-or-ended check as the other clients: a thread is started only when
            // none is alive.
            if (_hpdMonitorThread?.IsAlive != true)
            {
                _hpdMonitorThread = new Thread(new ThreadStart(() =>
                {
                    // The catch swallows every exception, including load or binding failures on
                    // first use of the library.
                    try
                    {
                        // Reads HpdCallback when the thread runs, so it must already be set by
                        // HPDRpcClientInitialize.
                        NativeMethods.HPDRpcClientStartCallback(rpcClient, HpdCallback);
                    }
                    catch (Exception)
                    {
                    }
                }))
                { Name = "HPDStateCallbackThread", IsBackground = true };
                _hpdMonitorThread.Start();
            }

        }

        public override void GetHPDVersion(IntPtr rpcClient, out uint version)
        {
            ThrowIfError(NativeMethods.GetHPDVersion(rpcClient, out version));
        }

        /// <summary>
        /// Narrows the native UInt64 into FeatureCapabilityType with no check that the value is
        /// defined.
        /// </summary>
        public override void GetHPDCapability(IntPtr rpcClient, out FeatureCapabilityType featureCapabilityType)
        {
            ThrowIfError(NativeMethods.GetHPDCapability(rpcClient, out var capability));
            featureCapabilityType = (FeatureCapabilityType)capability;
        }

        /// <summary>
        /// Pass-through of the twelve native outputs in order.
        /// </summary>
        public override void GetHPDAllSetting(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSetting(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered
                )
            );
        }

        /// <summary>
        /// Pass-through of thirteen outputs; the V2 export must fill pEnabledYogaMode.
        /// </summary>
        public override void GetHPDAllSettingV2(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered, out uint pEnabledYogaMode)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSettingV2(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered,
                    out pEnabledYogaMode
                )
            );
        }

        public override void ResetHPDAllSetting(IntPtr rpcClient)
        {
            ThrowIfError(NativeMethods.ResetHPDAllSetting(rpcClient));
        }

        public override void SetHPDApproachEnabled(IntPtr rpcClient, bool enabled)
        {
            // The boolean becomes 1 or 0.
            ThrowIfError(NativeMethods.SetHPDApproachEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDApproachDistance(IntPtr rpcClient, ApproachDistanceType distance)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDApproachDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveEnabled(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveWaitTime(IntPtr rpcClient, uint waitTime)
        {
            // The wait time is forwarded as given.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveWaitTime(rpcClient, waitTime));
        }

        public override void SetHPDPresenceLeaveCameraAssist(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveCameraAssist(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveDistance(IntPtr rpcClient, PresenceLeaveDistanceType distance)
        {
            // The enum's numeric value is forwarded.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDVideoAutoPauseResume(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDVideoAutoPauseResume(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDEnabledYogaModeV2(IntPtr rpcClient, YogaModeType yogaMode)
        {
            ThrowIfError(NativeMethods.SetHPDEnabledYogaModeV2(rpcClient, (uint)yogaMode));
        }

        public override void HPDRpcClientStopCallback(IntPtr rpcClient)
        {
            // The status is ignored.
            NativeMethods.HPDRpcClientStopCallback(rpcClient);
        }

        public override void HPDRpcClientClose(IntPtr rpcClient)
        {
            // Resolves to the one-parameter close import; the status is ignored.
            NativeMethods.HPDRpcClientClose(rpcClient);
        }

        public override void HandleNativeRequest(IntPtr rpcClient, byte[] request, NativeResultCallback result)
        {
            // Pins the request for the call and passes its length. This class's import maps to the
            // native export HandleRequest.
            ThrowIfError(NativeMethods.HandleRpcRequest(rpcClient, request, request.Length, result));
        }

        /// <summary>
        /// Every import here names NativeDllName, so changing that constant moves all bindings at
        /// once.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// A bare file name, with no folder, lets the runtime's normal native-library probing
            /// locate the DLL for the current architecture.
            /// </summary>
            internal const string NativeDllName = @"SmartSenseRpcClient.dll";

            /// <summary>
            /// Initialize the RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="callee">callee</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long HPDRpcClientInitialize(out IntPtr clientHandle, IntPtr callee);

            /// <summary>
            /// Start callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="updateCallback">Callback</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long HPDRpcClientStartCallback(IntPtr clientHandle,
                UpdateCallback updateCallback);

            /// <summary>
            /// Stop callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long HPDRpcClientStopCallback(IntPtr clientHandle);

            /// <summary>
            /// Get RPC version
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="pVersion">Version</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long GetHPDVersion(IntPtr clientHandle, out uint pVersion);

            /// <summary>
            /// Get capability 
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="capability">Capability</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long GetHPDCapability(IntPtr clientHandle, out UInt64 capability);

            /// <summary>
            /// All setting
            /// </summary>
            [DllImport(NativeDllName)]
            public static extern long GetHPDAllSetting(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered);

            /// <summary>
            /// Declares the thirteen-output export behind GetHPDAllSettingV2.
            /// </summary>
            [DllImport(NativeDllName)]
            public static extern long GetHPDAllSettingV2(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered,
                out uint pEnabledYogaMode
            );

            /// <summary>
            /// Reset all settings
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long ResetHPDAllSetting(IntPtr clientHandle);

            [DllImport(NativeDllName)]
            public static extern long SetHPDApproachEnabled(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Shares the export name with the one-parameter close import; the wrapper uses that
            /// one.
            /// </summary>
            [DllImport(NativeDllName)]
            public static extern long HPDRpcClientClose(IntPtr clientHandle, uint enabled);

            [DllImport(NativeDllName)]
            public static extern long SetHPDApproachDistance(IntPtr clientHandle, uint distance);

            [DllImport(NativeDllName)]
            public static extern long SetHPDApproachDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport(NativeDllName)]
            public static extern long SetHPDPresenceLeaveEnabled(IntPtr clientHandle, uint enabled);

            [DllImport(NativeDllName)]
            public static extern long SetHPDPresenceLeaveWaitTime(IntPtr clientHandle, uint waitTime);

            [DllImport(NativeDllName)]
            public static extern long SetHPDPresenceLeaveCameraAssist(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The enabled-named parameter carries the distance enum value.
            /// </summary>
            [DllImport(NativeDllName)]
            public static extern long SetHPDPresenceLeaveDistance(IntPtr clientHandle, uint enabled);

            [DllImport(NativeDllName)]
            public static extern long SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport(NativeDllName)]
            public static extern long SetHPDVideoAutoPauseResume(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The enabled-named parameter carries the yoga mode value.
            /// </summary>
            [DllImport(NativeDllName)]
            public static extern long SetHPDEnabledYogaModeV2(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Close RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport(NativeDllName)]
            public static extern long HPDRpcClientClose(IntPtr clientHandle);

            /// <summary>
            /// Free memory
            /// </summary>
            /// <param name="ptr">Memeory</param>
            [DllImport(NativeDllName)]
            public static extern void HPDFree(IntPtr ptr);

            /// <summary>
            /// EntryPoint maps the managed name HandleRpcRequest to the native export
            /// HandleRequest. Renaming the method leaves the binding unchanged, but changing
            /// EntryPoint changes which export is bound.
            /// </summary>
            [DllImport(NativeDllName, EntryPoint = "HandleRequest", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern int HandleRpcRequest(IntPtr clientHandle, byte[] request, int length, NativeResultCallback result);
        }

    }

    /// <summary>
    /// Client for Arm64 processes on runtimes older than 6. Every import names the arm64 folder.
    /// </summary>
    internal class RPcClientArm64 : AbstractClient
    {
        private Thread? _gpuOcMonitorThread;
        /// <summary>
        /// Records the live monitor thread so that repeated start requests do not overlap.
        /// </summary>
        private Thread? _hpdMonitorThread;
        private Thread? _smaMonitorThread;

        /// <summary>
        /// Sets HpdCallback before native initialization and throws on a non-zero status.
        /// </summary>
        public override void HPDRpcClientInitialize(out IntPtr rpcClient, Action onSettingUpdated)
        {
            // Discards the native pointer argument and calls onSettingUpdated with nothing else.
            HpdCallback = s => { onSettingUpdated(); };
            ThrowIfError(NativeMethods.HPDRpcClientInitialize(out rpcClient, IntPtr.Zero));
        }

        /// <summary>
        /// Starts the background thread that hands HpdCallback to native code.
        /// </summary>
        public override void HPDRpcClientStartCallback(IntPtr rpcClient)
        {
            // A thread is created only when none exists or the last one has finished.
            if (_hpdMonitorThread?.IsAlive != true)
            {
                _hpdMonitorThread = new Thread(new ThreadStart(() =>
                {
                    // Failures inside the native start call end the thread quietly.
                    try
                    {
                        NativeMethods.HPDRpcClientStartCallback(rpcClient, HpdCallback);
                    }
                    catch (Exception)
                    {
                    }
                }))
                { Name = "HPDStateCallbackThread", IsBackground = true };
                _hpdMonitorThread.Start();
            }

        }

        public override void GetHPDVersion(IntPtr rpcClient, out uint version)
        {
            ThrowIfError(NativeMethods.GetHPDVersion(rpcClient, out version));
        }

        /// <summary>
        /// Narrows the 64-bit capability into the enum without validating it.
        /// </summary>
        public override void GetHPDCapability(IntPtr rpcClient, out FeatureCapabilityType featureCapabilityType)
        {
            ThrowIfError(NativeMethods.GetHPDCapability(rpcClient, out var capability));
            featureCapabilityType = (FeatureCapabilityType)capability;
        }

        /// <summary>
        /// The twelve outputs are forwarded in native order.
        /// </summary>
        public override void GetHPDAllSetting(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSetting(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered
                )
            );
        }

        /// <summary>
        /// The thirteen outputs are forwarded, with the yoga mode last.
        /// </summary>
        public override void GetHPDAllSettingV2(IntPtr clientHandle, out uint pCapacity, out uint pSensorType,
            out uint pApproachEnabled, out uint pApproachDistance, out uint pApproachDistanceAutoAdjust,
            out uint pPresenceLeaveEnabled, out uint pPresenceLeaveWaitTime, out uint pPresenceLeaveCameraAssist,
            out uint pPresenceLeaveDistance, out uint pPresenceLeaveDistanceAutoAdjust, out uint pVideoAutoPauseResumeEnabled,
            out uint pFaceIdRegistered, out uint pEnabledYogaMode)
        {
            ThrowIfError(
                NativeMethods.GetHPDAllSettingV2(
                    clientHandle,
                    out pCapacity,
                    out pSensorType,
                    out pApproachEnabled,
                    out pApproachDistance,
                    out pApproachDistanceAutoAdjust,
                    out pPresenceLeaveEnabled,
                    out pPresenceLeaveWaitTime,
                    out pPresenceLeaveCameraAssist,
                    out pPresenceLeaveDistance,
                    out pPresenceLeaveDistanceAutoAdjust,
                    out pVideoAutoPauseResumeEnabled,
                    out pFaceIdRegistered,
                    out pEnabledYogaMode
                )
            );
        }

        public override void ResetHPDAllSetting(IntPtr rpcClient)
        {
            ThrowIfError(NativeMethods.ResetHPDAllSetting(rpcClient));
        }

        public override void SetHPDApproachEnabled(IntPtr rpcClient, bool enabled)
        {
            // The boolean is sent as 1 or 0.
            ThrowIfError(NativeMethods.SetHPDApproachEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDApproachDistance(IntPtr rpcClient, ApproachDistanceType distance)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDApproachDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDApproachDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveEnabled(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveEnabled(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveWaitTime(IntPtr rpcClient, uint waitTime)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveWaitTime(rpcClient, waitTime));
        }

        public override void SetHPDPresenceLeaveCameraAssist(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveCameraAssist(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDPresenceLeaveDistance(IntPtr rpcClient, PresenceLeaveDistanceType distance)
        {
            // The distance enum value is sent as a uint.
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistance(rpcClient, (uint)distance));
        }

        public override void SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDPresenceLeaveDistanceAutoAdjust(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDVideoAutoPauseResume(IntPtr rpcClient, bool enabled)
        {
            ThrowIfError(NativeMethods.SetHPDVideoAutoPauseResume(rpcClient, (uint)(enabled ? 1 : 0)));
        }

        public override void SetHPDEnabledYogaModeV2(IntPtr rpcClient, YogaModeType yogaMode)
        {
            ThrowIfError(NativeMethods.SetHPDEnabledYogaModeV2(rpcClient, (uint)yogaMode));
        }

        public override void HPDRpcClientStopCallback(IntPtr rpcClient)
        {
            // The status from the native stop call is dropped.
            NativeMethods.HPDRpcClientStopCallback(rpcClient);
        }

        public override void HPDRpcClientClose(IntPtr rpcClient)
        {
            // Picks the one-parameter close import by overload resolution, and drops the status.
            NativeMethods.HPDRpcClientClose(rpcClient);
        }

        public override void HandleNativeRequest(IntPtr rpcClient, byte[] request, NativeResultCallback result)
        {
            // A null request fails at Length before native code runs. Otherwise the pinned array
            // and its length are passed, bound to the export HandleRequest.
            ThrowIfError(NativeMethods.HandleRpcRequest(rpcClient, request, request.Length, result));
        }

        /// <summary>
        /// On Arm64 there is a single native calling convention, so the cdecl setting below does
        /// not change how these calls are made.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// The DllImport attributes below repeat this path as a literal and do not use the
            /// constant.
            /// </summary>
            internal const string NativeDllName = @"arm64\SmartSenseRpcClient.dll";
            /// <summary>
            /// Initialize the RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="callee">callee</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientInitialize(out IntPtr clientHandle, IntPtr callee);

            /// <summary>
            /// Start callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="updateCallback">Callback</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStartCallback(IntPtr clientHandle,
                UpdateCallback updateCallback);

            /// <summary>
            /// Stop callback for RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientStopCallback(IntPtr clientHandle);

            /// <summary>
            /// Get RPC version
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="pVersion">Version</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDVersion(IntPtr clientHandle, out uint pVersion);

            /// <summary>
            /// Get capability 
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <param name="capability">Capability</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDCapability(IntPtr clientHandle, out UInt64 capability);

            /// <summary>
            /// All setting
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSetting(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered);

            /// <summary>
            /// The thirteen-output declaration used by GetHPDAllSettingV2.
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long GetHPDAllSettingV2(
                IntPtr clientHandle,
                out uint pCapacity,
                out uint pSensorType,
                out uint pApproachEnabled,
                out uint pApproachDistance,
                out uint pApproachDistanceAutoAdjust,
                out uint pPresenceLeaveEnabled,
                out uint pPresenceLeaveWaitTime,
                out uint pPresenceLeaveCameraAssist,
                out uint pPresenceLeaveDistance,
                out uint pPresenceLeaveDistanceAutoAdjust,
                out uint pVideoAutoPauseResumeEnabled,
                out uint pFaceIdRegistered,
                out uint pEnabledYogaMode
            );

            /// <summary>
            /// Reset all settings
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long ResetHPDAllSetting(IntPtr clientHandle);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachEnabled(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Same export name as the one-parameter close import further down; the wrapper
            /// resolves to that one.
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle, uint enabled);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistance(IntPtr clientHandle, uint distance);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDApproachDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveEnabled(IntPtr clientHandle, uint enabled);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveWaitTime(IntPtr clientHandle, uint waitTime);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveCameraAssist(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The enabled-named parameter receives the presence-leave distance number.
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistance(IntPtr clientHandle, uint enabled);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr clientHandle, uint enabled);

            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDVideoAutoPauseResume(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// The enabled-named parameter receives the yoga mode number.
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long SetHPDEnabledYogaModeV2(IntPtr clientHandle, uint enabled);

            /// <summary>
            /// Close RPC client
            /// </summary>
            /// <param name="clientHandle">Client handle</param>
            /// <returns>ERROR_SUCESS is success, else NTSTATUS</returns>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern long HPDRpcClientClose(IntPtr clientHandle);

            /// <summary>
            /// Free memory
            /// </summary>
            /// <param name="ptr">Memeory</param>
            [DllImport("arm64\\SmartSenseRpcClient.dll")]
            public static extern void HPDFree(IntPtr ptr);

            /// <summary>
            /// EntryPoint binds this method to the native export HandleRequest, as in the Net6
            /// class, rather than to HandleRpcRequest.
            /// </summary>
            [DllImport("arm64\\SmartSenseRpcClient.dll", EntryPoint = "HandleRequest", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern int HandleRpcRequest(IntPtr clientHandle, byte[] request, int length, NativeResultCallback result);
        }
    }
}
