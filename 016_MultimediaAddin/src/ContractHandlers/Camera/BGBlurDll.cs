using System;
using System.Runtime.InteropServices;

namespace MultimediaAddin.ContractHandlers.Camera
{
    /// <summary>
    /// The camera driver's background-blur interface (EvritraBGBlur.dll). The profile is one 32-bit word: bit 0
    /// blur supported, bit 1 blur on, bits 2-3 the blur mode; SetBlurProfile(0, word) writes the on/off bit,
    /// SetBlurProfile(1, word) the mode. Both answer 0 on success.
    /// </summary>
    public static class BGBlurDll
    {
        [DllImport("EvritraBGBlur.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBlurProfile(ref IntPtr profile);

        [DllImport("EvritraBGBlur.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetBlurProfile(int key, int value);

        public struct BgData
        {
            public int data;

            public uint cap { get => Bits(0, 1); set => SetBits(0, 1, value); }

            public uint ctrl { get => Bits(1, 1); set => SetBits(1, 1, value); }

            public uint mode { get => Bits(2, 2); set => SetBits(2, 2, value); }

            public uint reserved { get => Bits(4, 28); set => SetBits(4, 28, value); }

            private uint Bits(int shift, int width) => ((uint)data >> shift) & ((1u << width) - 1);

            private void SetBits(int shift, int width, uint value)
            {
                var mask = ((1u << width) - 1) << shift;
                data = (int)(((uint)data & ~mask) | ((value << shift) & mask));
            }
        }
    }
}
