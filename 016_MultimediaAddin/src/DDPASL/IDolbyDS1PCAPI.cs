/*
 * Imports a native COM audio API as two vtable-bound interfaces: a read-only query interface and a
 * derived one that adds setters, demo-mode and revert calls. Both use InterfaceIsIUnknown, so each
 * method is reached by its position in the vtable, not by its name. Every method returns void, so
 * a failing HRESULT is thrown as a .NET exception rather than returned. Change notifications come
 * back through an IDolbyDS1APICallback object that the caller registers. The closing struct is a
 * 4-byte union whose fields share one storage slot.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DDPASL
{
    /// <summary>
    /// The GUID is the native interface ID used for QueryInterface, so it must match the native
    /// side exactly.
    /// </summary>
    [ComImport]
    [Guid("A1A72405-7586-4A37-BC82-FA24F9CCB3DA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDS1PCQueryAPI
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Initialize();

        /// <summary>
        /// Each version part comes back in its own out value, so a caller receives four separate
        /// numbers and has to combine them itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyDS1Version(out uint DS1Version_3, out uint DS1Version_2, out uint DS1Version_1, out uint DS1Version_0);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyDS1ApplicationVersion(out uint DS1Version_3, out uint DS1Version_2, out uint DS1Version_1, out uint DS1Version_0);

        /// <summary>
        /// The callback object crosses to native code as a COM interface pointer; its counterpart,
        /// UnregisterChangeNotifications, takes no argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RegisterChangeNotifications([In, MarshalAs(UnmanagedType.Interface)] IDolbyDS1APICallback pIAPICallback);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UnregisterChangeNotifications();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetActiveProfile(out int pProfileID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetProfileDirtyState([In] int profileID, out int pDirtyState);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetProfileEQDirtyState(out int pEQDirtyState);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetVisualizationSamplingPeriod(out uint pSamplingPeriod);

        /// <summary>
        /// SizeConst = 20 sets the element count the marshaler assumes, and [In, Out] means the
        /// caller supplies both arrays and the native side fills them, so each array should hold at
        /// least 20 floats.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetVisualizationData([In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 20)] float[] pGain, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 20)] float[] pExcitation);

        /// <summary>
        /// The marshaler converts the native string to a managed one and releases the native buffer
        /// with CoTaskMemFree, so the native side must allocate it with CoTaskMemAlloc.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyProfileEditorCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyProfileEditorCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyProfileSelectorCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyProfileSelectorCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyDemoAppCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyDemoAppCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDolbyEnable(out int pDolbyEnable);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetTechnologyControl([In] DS1APITechnology technology, out uint pControl);

        /// <summary>
        /// The struct is passed by reference in both directions: the fields the caller sets go in,
        /// and whatever the native side writes comes back in the same variable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetSimplePatchValue([In, Out] ref DS1PatchValueUnion pGetPatchValue);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetGraphicEQData([In, Out] ref GraphicEQData pGraphicEQData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetGEQRangeMax(out uint dwGEQRangeMax);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetTechnologyMasterEnables(out uint pdwMasterEnables);

        /// <summary>
        /// Expects an array allocated by the caller; SizeConst = 6 tells the marshaler to handle
        /// six LPWStr entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetProfileTable([In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeConst = 6)] string[] pwProfileNames);
    }

    /// <summary>
    /// Every base method is redeclared with new, in the same order, because a ComImport interface
    /// does not pick up its base interface's vtable slots; dropping or reordering one shifts every
    /// later slot and calls the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("9373A23A-F4FB-4DBB-98C8-B59CA87F7FED")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDolbyDS1PCAPI : IDolbyDS1PCQueryAPI
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void Initialize();

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyDS1Version(out uint DS1Version_3, out uint DS1Version_2, out uint DS1Version_1, out uint DS1Version_0);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyDS1ApplicationVersion(out uint DS1Version_3, out uint DS1Version_2, out uint DS1Version_1, out uint DS1Version_0);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void RegisterChangeNotifications([In, MarshalAs(UnmanagedType.Interface)] IDolbyDS1APICallback pIAPICallback);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void UnregisterChangeNotifications();

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetActiveProfile(out int pProfileID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetProfileDirtyState([In] int profileID, out int pDirtyState);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetProfileEQDirtyState(out int pEQDirtyState);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetVisualizationSamplingPeriod(out uint pSamplingPeriod);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetVisualizationData([In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 20)] float[] pGain, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 20)] float[] pExcitation);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyProfileEditorCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyProfileEditorCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyProfileSelectorCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyProfileSelectorCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyDemoAppCommand([MarshalAs(UnmanagedType.LPWStr)] out string ppwDolbyDemoAppCommand);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetDolbyEnable(out int pDolbyEnable);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetTechnologyControl([In] DS1APITechnology technology, out uint pControl);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetSimplePatchValue([In, Out] ref DS1PatchValueUnion pGetPatchValue);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetGraphicEQData([In, Out] ref GraphicEQData pGraphicEQData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetGEQRangeMax(out uint dwGEQRangeMax);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetTechnologyMasterEnables(out uint pdwMasterEnables);

        [MethodImpl(MethodImplOptions.InternalCall)]
        new void GetProfileTable([In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeConst = 6)] string[] pwProfileNames);

        /// <summary>
        /// This is the first slot new to this interface: after IUnknown's three slots and the
        /// twenty redeclared ones, SetActiveProfile is vtable entry 24.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetActiveProfile([In] int profileID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void RevertActiveProfile();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void RevertGEQForActiveProfile();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetDemoProfileAndEnable([In] int demoProfileID, [In] int demoDolbyEnable);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void RevertFromDemoMode();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void ForceRevertFromDemoMode();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetVisualizationSamplingPeriod([In] uint samplingPeriod);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetDolbyEnable([In] int DolbyEnable);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void ToggleDolbyEnable(out int pDolbyEnable);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetTechnologyControl([In] DS1APITechnology technology, [In] uint control);

        /// <summary>
        /// Marked [In] only, unlike GetSimplePatchValue's [In, Out]; here the struct is an
        /// argument, not a result.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetSimplePatchValue([In] ref DS1PatchValueUnion pSetPatchValue);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetGraphicEQData([In] ref GraphicEQData pGraphicEQData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetGEQRangeMax([In] uint dwGEQRangeMax);

        /// <summary>
        /// setAsDefaultName is optional, and a caller that omits it passes 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetCustomProfileName([In] int customProfileID, [In, MarshalAs(UnmanagedType.LPWStr)] string pwCustomProfileName, [In] int setAsDefaultName = 0);
    }

    /// <summary>
    /// Explicit layout with every field at offset 0 in a 4-byte struct makes a union, so writing
    /// one field overwrites the others; for example, setting m_enhancementSlider = 1.0f makes
    /// m_volumeSlider read 1065353216 (0x3F800000), the float's raw bits.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 4, Size = 4)]
    public struct __MIDL___MIDL_itf_DS1PCAPI_0001_0072_0001
    {
        [FieldOffset(0)]
        public uint m_volumeSlider;

        [FieldOffset(0)]
        public float m_enhancementSlider;

        [FieldOffset(0)]
        public float m_speakerVirtualizerSlider;

        [FieldOffset(0)]
        public uint m_EQ_unused;
    }
}
