/*
 * Declares COM interop interfaces for the Windows Firewall type library. INetFwPolicy2 hands out
 * the rule collection, INetFwRules adds rules to it and enumerates them, and INetFwRule holds the
 * settings of a single rule. ComImport with Guid binds each interface to the existing COM
 * interface that has that id. TypeIdentifier lets the runtime treat these declarations as
 * equivalent to the same types declared in other assemblies. DispId records each member's dispatch
 * id from the COM type, so the gaps in the numbering follow that type and not any order in this
 * code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [TypeIdentifier]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// Rules has only a getter, so callers add or list rules through the returned collection
        /// and never replace it.
        /// </summary>
        [DispId(7)]
        INetFwRules Rules {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get; }
    }

    [ComImport]
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [TypeIdentifier]
    public interface INetFwRule
    {
        /// <summary>
        /// String properties are marshalled as BSTR both ways, and the interop layer converts to
        /// and from .NET strings.
        /// </summary>
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(2)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(3)]
        string ApplicationName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Protocol is a plain int with no local enum, so callers pass the protocol number
        /// directly.
        /// </summary>
        [DispId(5)]
        int Protocol
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(5)]
            [param: In]
            set;
        }

        /// <summary>
        /// Ports are held as one string and not as a collection. The COM side defines the format it
        /// accepts.
        /// </summary>
        [DispId(6)]
        string LocalPorts
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(6)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(8)]
        string LocalAddresses
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(8)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(8)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Uses NET_FW_RULE_DIRECTION_, whose members start at 1 and not at 0.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(11)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(11)]
            [param: In]
            set;
        }

        /// <summary>
        /// bool has no MarshalAs here, so the default COM interface marshalling for bool,
        /// VARIANT_BOOL, applies.
        /// </summary>
        [DispId(14)]
        bool Enabled
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(14)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(14)]
            [param: In]
            set;
        }

        /// <summary>
        /// Uses NET_FW_ACTION_, where block is 0 and allow is 1.
        /// </summary>
        [DispId(18)]
        NET_FW_ACTION_ Action
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(18)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(18)]
            [param: In]
            set;
        }
    }

    /// <summary>
    /// Inherits IEnumerable so that foreach works. GetEnumerator is declared again with new so that
    /// COM enumerator marshalling can be attached to it.
    /// </summary>
    [ComImport]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    [TypeIdentifier]
    public interface INetFwRules : System.Collections.IEnumerable
    {
        /// <summary>
        /// The rule crosses to COM as an interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void Add([In][MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        /// <summary>
        /// -4 is the standard COM dispatch id for the enumerator member. The custom marshaler turns
        /// the returned COM enumerator into a .NET IEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }
}
