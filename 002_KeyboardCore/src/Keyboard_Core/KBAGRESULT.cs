/*
 * Declares managed layouts of the Windows SetupAPI and HID structures (device info data, device
 * interface data and its detail, HID attributes, HID capabilities) so they can be passed to native
 * calls by P/Invoke. None of these structs carries an explicit StructLayout, so they use the
 * default sequential layout, and their field order and sizes must match the native definitions.
 */
using System;
using System.Runtime.InteropServices;

namespace Keyboard_Core
{
    internal struct SP_DEVINFO_DATA
    {
        /// <summary>
        /// Before one of these structs is handed to a SetupAPI call, cbSize must be set to its
        /// marshalled size.
        /// </summary>
        public uint cbSize;
        public System.Guid ClassGuid;
        public uint DevInst;
        public System.IntPtr Reserved;
    }

    internal struct SP_DEVICE_INTERFACE_DATA
    {
        public int cbSize;
        public Guid interfaceClassGuid;
        public int flags;
        UIntPtr reserved;
    }

    internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
        public int cbSize;
        /// <summary>
        /// ByValTStr with SizeConst 260 marshals the path as a fixed inline buffer of 260
        /// characters, and that count includes the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DevicePath;
    }

    internal struct HIDD_ATTRIBUTES
    {
        public Int32 Size;
        /// <summary>
        /// These IDs are signed 16-bit values, so any ID of 0x8000 or above reads back as a
        /// negative number.
        /// </summary>
        public Int16 VendorID;
        public Int16 ProductID;
        public Int16 VersionNumber;
    }

    internal enum Path
    {
        /// <summary>
        /// DevicePath has the same value as the 260-character SizeConst of the detail struct's path
        /// buffer.
        /// </summary>
        DevicePath = 260, UnDefined = 261
    }

    internal struct HIDP_CAPS
    {
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 Usage;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 UsagePage;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 InputReportByteLength;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 OutputReportByteLength;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 FeatureReportByteLength;
        /// <summary>
        /// Seventeen reserved 16-bit words sit between the report lengths and the count fields, and
        /// every count after them depends on this size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public UInt16[] Reserved;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberLinkCollectionNodes;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberInputButtonCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberInputValueCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberInputDataIndices;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberOutputButtonCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberOutputValueCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberOutputDataIndices;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberFeatureButtonCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberFeatureValueCaps;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 NumberFeatureDataIndices;

    }
}
