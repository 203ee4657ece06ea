// Stand-in for the Dolby DS1 COM server (coclass DS1API) and the DS1 interop types its interface names. The DS1
// engine is not emulated: creating the class fails as on a machine without it (class not registered), so
// DS1Access reports itself unavailable and the DAX engines answer.
using System.Runtime.InteropServices;

namespace DDPASL
{
    public class DS1API
    {
        public DS1API()
        {
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }
    }

    public interface IDolbyDS1APICallback
    {
    }

    public enum DS1APITechnology
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DS1PatchValueUnion
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GraphicEQData
    {
    }
}
