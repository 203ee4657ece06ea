using System.Runtime.InteropServices;

namespace ThinkKBDAddin.Entry
{
    /// <summary>
    /// One VOIP application as the base utility driver lists it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VoipInfo
    {
        public uint AppId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsSupported;
    }
}
