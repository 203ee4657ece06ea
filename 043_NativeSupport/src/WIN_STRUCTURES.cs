/*
 * Declares fixed-size interop value types whose size comes from the StructLayout Size value rather
 * than from their fields. Each type holds one private 4- or 8-byte field at offset 0, and the rest
 * of the declared size is padding. The nested types are only declarations, so they add nothing to
 * the layout of the types that contain them.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Size = 24 with one Int64 gives 8 bytes at offset 0 plus 16 bytes of padding; Size only sets a
/// minimum, so fields beyond 24 bytes would make the struct larger.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagPROPVARIANT
{
    private Int64 header;
    /// <summary>
    /// Explicit layout places the Int64 at offset 0 of 24 bytes, and any further field given
    /// FieldOffset(0) would overlap it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct ValueUnion
    {
        [FieldOffset(0)]
        private Int64 value;
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct ValueRecord
        {
            private Int64 value;
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct InnerUnion
            {
                [FieldOffset(0)]
                private Int64 value;
            }
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct AltValueUnion
    {
        [FieldOffset(0)]
        private Int64 value;
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct AltValueRecord
        {
            private Int64 value;
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct AltInnerUnion
            {
                [FieldOffset(0)]
                private Int64 value;
            }
        }
    }

}
/// <summary>
/// 16 bytes in all: the Int32 takes the first 4, leaving 12 bytes of padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagRECT
{
    private Int32 left;
}

/// <summary>
/// 56 bytes with a 4-byte Int32 at offset 0, so 52 bytes of padding follow it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct tagTEXTMETRICA
{
    private Int32 height;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagVARIANT
{
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct ValueUnion
    {
        [FieldOffset(0)]
        private Int64 value;
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct ValueRecord
        {
            private Int64 value;
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct InnerUnion
            {
                [FieldOffset(0)]
                private Int64 value;
                [StructLayout(LayoutKind.Sequential, Size = 16)]
                internal struct InnerRecord
                {
                    private Int64 value;
                }
            }
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct AltValueUnion
    {
        [FieldOffset(0)]
        private Int64 value;
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct AltValueRecord
        {
            private Int64 value;
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct AltInnerUnion
            {
                [FieldOffset(0)]
                private Int64 value;
                [StructLayout(LayoutKind.Sequential, Size = 16)]
                internal struct AltInnerRecord
                {
                    private Int64 value;
                }
            }
        }
    }
    /// <summary>
    /// Although it is declared after the nested types, this field still sits at offset 0, because
    /// nested type declarations take no space in a sequential layout.
    /// </summary>
    private Int64 header;
}
