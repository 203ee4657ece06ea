/*
 * Declares COM interop interfaces for Shell automation folder objects, each bound to its COM
 * interface by GUID. [TypeIdentifier] lets them be treated as equivalent to other embedded copies
 * of the same interface. Members carry dispatch ids and BSTR marshaling, and FolderItem2 extends
 * FolderItem with a path and named extended properties.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace Shell32
{
	[ComImport]
	[DefaultMember("Title")]
	[Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
	[TypeIdentifier]
	public interface Folder
	{
		[DispId(0)]
		string Title
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[DispId(1610743812)]
		FolderItems Items();
	}
	[ComImport]
	[Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5")]
	[TypeIdentifier]
	[DefaultMember("Name")]
	public interface FolderItem2 : FolderItem
	{
		/// <summary>
		/// Redeclared with new so FolderItem2 exposes Name itself under the same dispatch id as the
		/// base.
		/// </summary>
		[DispId(0)]
		new string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(1610743812)]
		string Path
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743812)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// Looks up a shell property by name and returns its VARIANT value boxed as a .NET object.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		[DispId(1610809345)]
		object ExtendedProperty([In][MarshalAs(UnmanagedType.BStr)] string bstrPropName);
	}
	[ComImport]
	[Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
	[TypeIdentifier]
	[DefaultMember("Name")]
	public interface FolderItem
	{
		[DispId(0)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}
	[ComImport]
	[Guid("744129E0-CBE5-11CE-8350-444553540000")]
	[TypeIdentifier]
	public interface FolderItems : IEnumerable
	{
		[DispId(1610743808)]
		int Count
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743808)]
			get;
		}

		/// <summary>
		/// DispId -4 is the standard enumerator id; the custom marshaler turns the returned
		/// IEnumVARIANT into a .NET IEnumerator so FolderItems works in foreach.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
		new IEnumerator GetEnumerator();
	}
}
