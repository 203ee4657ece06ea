/*
 * Declares a command enum and P/Invoke bindings to the Windows ETW provider functions in advapi32,
 * plus structs laid out to match the native descriptors. EventRegister returns a handle that
 * EventWrite uses to write events and EventUnregister releases. EventDataDescriptor is the element
 * type of the array that EventWrite receives through userData.
 */
namespace Tvsu.ETW
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;
    using Tvsu.Environment;
    using Tvsu.ETW.EventTraceSession;

    public enum Commands
    {
        CMD_DEFAULT_VALUE = 0,
        /// <summary>
        /// The following members count up from here, so CMD_DISABLE_SOFTAP is 2 and
        /// CMD_SERVICE_EXIT is 16.
        /// </summary>
        CMD_ENABLE_SOFTAP =1,
        CMD_DISABLE_SOFTAP,
        CMD_CONNECT_SOFTAP,
        CMD_DISCONNECT_SOFTAP,
        CMD_LAUNCH_RECEIVER,
        CMD_RECEIVER_READY,
        CMD_ENABLE_SOFTAP_OK,
        CMD_SOFTAP_IN_USED,
        CMD_GET_NETWORK_LIST,
        CMD_ACCEPT_CONNECTION,
        CMD_TARGET_ACCEPT_CONNECTION,
        CMD_WLAN_CONNECTED,
        CMD_WLAN_DISCONNECTED,
        CMD_SOFTAP_CONNECTED,
        CMD_SOFTAP_DISCONNECTED,
        CMD_SERVICE_EXIT
    }
    [SecuritySafeCritical]
    internal static class EtwNativeMethods
    {
        /// <summary>
        /// Callback method for the <see cref='EtwNativeMethods.EventRegister(ref Guid, EtwNativeMethods.EventEnableCallback, IntPtr, out ulong)'/> method.
        /// </summary>
        internal delegate void EventEnableCallback(
            [In] ref Guid sourceId,
            [In] uint isEnabled,
            [In] byte level,
            [In] ulong matchAnyKeyword,
            [In] ulong matchAllkeyword,
            [In] ref EventFilterDescriptor fileterData,
            [In, Out] IntPtr callbackContext);

        /// <summary>
        /// Returns a Win32 error code, 0 on success. The enable callback delegate must stay
        /// referenced while the handle is registered, or the GC may collect it while native code
        /// still calls it. DefaultDllImportSearchPaths restricts the DLL lookup to System32.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int EventRegister(
            [In] ref Guid providerId,
            [In] EventEnableCallback enableCallback,
            [In] IntPtr callbackContext,
            out ulong regHandle);

        /// <summary>
        /// Releases a handle obtained from EventRegister; after that the handle must not be passed
        /// to EventWrite.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int EventUnregister(
            [In] ulong regHandle);

        /// <summary>
        /// userData points to an array of userDataCount EventDataDescriptor structs describing the
        /// event payload.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int EventWrite(
            [In] ulong regHandle,
            [In] ref EventDescriptor eventDescriptor,
            [In] uint userDataCount,
            [In] IntPtr userData);
    }
    /// <summary>
    /// This structure defines EVENT_FILTER_DESCRIPTOR in native code, which is an
    /// optional descriptor for provider events.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct EventFilterDescriptor
    {
        /// <summary>
        /// The native Ptr field is 64 bits wide in every process, so Size sits at offset 8 in
        /// 32-bit processes too.
        /// </summary>
        [FieldOffset(0)]
        public unsafe byte* Ptr;

        [FieldOffset(8)]
        public int Size;

        [FieldOffset(12)]
        public int Type;
    }

    /// <summary>
    /// Matches the 16-byte native layout: 8-byte pointer, 4-byte size, 4-byte reserved. Storing the
    /// pointer as ulong keeps that layout in 32-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct EventDataDescriptor
    {
        [FieldOffset(0)]
        internal ulong DataPointer;
        [FieldOffset(8)]
        internal uint Size;
        [FieldOffset(12)]
        internal int Reserved;
    }   
}
