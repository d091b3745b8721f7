/*
 * Declares for COM interop the DirectShow class and category GUIDs, interfaces and structures the
 * program calls: device enumeration, capture graph building, media control, video window, stream
 * formats, property control and property pages. Every declared method is [PreserveSig], so calls
 * return the raw HRESULT instead of throwing and callers must check it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WebcamControl
{
    // ------------------------------------------------------------------
    // DirectShow COM interop: just the interfaces, structs and GUIDs this
    // program uses. COM calls go by vtable slot, so each interface lists
    // its methods in the Windows SDK order up to the last one called.
    // ------------------------------------------------------------------
    internal static class DsGuids
    {
        /// <summary>
        /// FilterGraph, CaptureGraphBuilder2 and SystemDeviceEnum are class IDs for COM activation,
        /// as CamDevice does with Type.GetTypeFromCLSID; the others are categories, media types and
        /// format types passed to or compared with the interfaces below.
        /// </summary>
        public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid CaptureGraphBuilder2 = new Guid("bf87b6e1-8c27-11d0-b3f0-00aa003761c5");
        public static readonly Guid SystemDeviceEnum = new Guid("62be5d10-60eb-11d0-bd3b-00a0c911ce86");
        public static readonly Guid VideoInputDeviceCategory = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
        public static readonly Guid PinCategoryCapture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PinCategoryPreview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid MediaTypeVideo = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid FormatVideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid FormatVideoInfo2 = new Guid("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
        public static readonly Guid IID_IAMStreamConfig = typeof(IAMStreamConfig).GUID;
    }

    /// <summary>
    /// Declared without methods: it serves as a typed handle for a filter, and casting it to
    /// another interface queries the COM object for that interface.
    /// </summary>
    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBaseFilter
    {
    }

    /// <summary>
    /// AddFilter and RemoveFilter are the first two slots after IUnknown, inherited from
    /// IFilterGraph, so no earlier slot has to be listed.
    /// </summary>
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphBuilder
    {
        [PreserveSig] int AddFilter([In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int RemoveFilter([In] IBaseFilter filter);
    }

    [ComImport, Guid("93e5a4e0-2d50-11d2-abfa-00a0c9c6e38d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph([In] IGraphBuilder graph);
        [PreserveSig] int GetFiltergraph([Out] out IGraphBuilder graph);
        [PreserveSig] int SetOutputFileName([In] ref Guid type, [In, MarshalAs(UnmanagedType.LPWStr)] string file,
            [Out] out IBaseFilter mux, [Out] out IntPtr sink);
        /// <summary>
        /// LPStruct passes each Guid by pointer as the native method expects; found comes back as a
        /// plain object to be cast to the interface named by riid.
        /// </summary>
        [PreserveSig] int FindInterface([In, MarshalAs(UnmanagedType.LPStruct)] Guid category,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid type, [In] IBaseFilter filter,
            [In] ref Guid riid, [Out, MarshalAs(UnmanagedType.IUnknown)] out object found);
        [PreserveSig] int RenderStream([In, MarshalAs(UnmanagedType.LPStruct)] Guid category,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid type, [In, MarshalAs(UnmanagedType.IUnknown)] object source,
            [In] IBaseFilter compressor, [In] IBaseFilter renderer);
    }

    /// <summary>
    /// Dual interface: the IDispatch slots come before Run, so InterfaceIsDual is needed for the
    /// vtable offsets to line up.
    /// </summary>
    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }

    /// <summary>
    /// The get and put pairs follow the SDK order exactly, including BorderColor and FullScreenMode
    /// where get comes first; swapping any pair would call the wrong slot.
    /// </summary>
    [ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IVideoWindow
    {
        [PreserveSig] int put_Caption([In, MarshalAs(UnmanagedType.BStr)] string caption);
        [PreserveSig] int get_Caption([Out, MarshalAs(UnmanagedType.BStr)] out string caption);
        [PreserveSig] int put_WindowStyle(int style);
        [PreserveSig] int get_WindowStyle(out int style);
        [PreserveSig] int put_WindowStyleEx(int style);
        [PreserveSig] int get_WindowStyleEx(out int style);
        [PreserveSig] int put_AutoShow(int autoShow);
        [PreserveSig] int get_AutoShow(out int autoShow);
        [PreserveSig] int put_WindowState(int state);
        [PreserveSig] int get_WindowState(out int state);
        [PreserveSig] int put_BackgroundPalette(int palette);
        [PreserveSig] int get_BackgroundPalette(out int palette);
        [PreserveSig] int put_Visible(int visible);
        [PreserveSig] int get_Visible(out int visible);
        [PreserveSig] int put_Left(int left);
        [PreserveSig] int get_Left(out int left);
        [PreserveSig] int put_Width(int width);
        [PreserveSig] int get_Width(out int width);
        [PreserveSig] int put_Top(int top);
        [PreserveSig] int get_Top(out int top);
        [PreserveSig] int put_Height(int height);
        [PreserveSig] int get_Height(out int height);
        [PreserveSig] int put_Owner(IntPtr owner);
        [PreserveSig] int get_Owner(out IntPtr owner);
        [PreserveSig] int put_MessageDrain(IntPtr drain);
        [PreserveSig] int get_MessageDrain(out IntPtr drain);
        [PreserveSig] int get_BorderColor(out int color);
        [PreserveSig] int put_BorderColor(int color);
        [PreserveSig] int get_FullScreenMode(out int fullScreen);
        [PreserveSig] int put_FullScreenMode(int fullScreen);
        [PreserveSig] int SetWindowForeground(int focus);
        [PreserveSig] int NotifyOwnerMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [PreserveSig] int SetWindowPosition(int left, int top, int width, int height);
    }

    [ComImport, Guid("c6e13340-30ac-11d0-a18c-00a0c9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMStreamConfig
    {
        /// <summary>
        /// pmt points to an AM_MEDIA_TYPE in unmanaged memory; for GetFormat and GetStreamCaps the
        /// callee allocates it and its format block with CoTaskMemAlloc, and the caller frees both.
        /// </summary>
        [PreserveSig] int SetFormat([In] IntPtr pmt);
        [PreserveSig] int GetFormat([Out] out IntPtr pmt);
        /// <summary>
        /// size is the byte size of the caps structure GetStreamCaps writes through its caps
        /// pointer, which the caller allocates.
        /// </summary>
        [PreserveSig] int GetNumberOfCapabilities(out int count, out int size);
        [PreserveSig] int GetStreamCaps([In] int index, [Out] out IntPtr pmt, [In] IntPtr caps);
    }

    [ComImport, Guid("c6e13360-30ac-11d0-a18c-00a0c9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMVideoProcAmp
    {
        /// <summary>
        /// flags and caps use the DirectShow Auto and Manual bits, so a value is written together
        /// with whether the camera should adjust that property by itself.
        /// </summary>
        [PreserveSig] int GetRange(int prop, out int min, out int max, out int step, out int def, out int caps);
        [PreserveSig] int Set(int prop, int value, int flags);
        [PreserveSig] int Get(int prop, out int value, out int flags);
    }

    [ComImport, Guid("c6e13370-30ac-11d0-a18c-00a0c9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMCameraControl
    {
        /// <summary>
        /// Same method layout as IAMVideoProcAmp, but a separate IID and numbering, so one id means
        /// a different property in each.
        /// </summary>
        [PreserveSig] int GetRange(int prop, out int min, out int max, out int step, out int def, out int caps);
        [PreserveSig] int Set(int prop, int value, int flags);
        [PreserveSig] int Get(int prop, out int value, out int flags);
    }

    [ComImport, Guid("b196b28b-bab4-101a-b69c-00aa00341d07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISpecifyPropertyPages
    {
        /// <summary>
        /// The callee allocates pElems with CoTaskMemAlloc; the caller frees it after use.
        /// </summary>
        [PreserveSig] int GetPages(out CAUUID pages);
    }

    [ComImport, Guid("29840822-5b84-11d0-bd3b-00a0c911ce86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig] int CreateClassEnumerator([In] ref Guid category, [Out] out IEnumMoniker enumerator, [In] int flags);
    }

    [ComImport, Guid("55272a00-42cb-11ce-8135-00aa004bb851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        /// <summary>
        /// value arrives as a VARIANT turned into an object, so FriendlyName comes back as a
        /// string; errorLog may be IntPtr.Zero.
        /// </summary>
        [PreserveSig] int Read([In, MarshalAs(UnmanagedType.LPWStr)] string name, [Out] out object value, [In] IntPtr errorLog);
        [PreserveSig] int Write([In, MarshalAs(UnmanagedType.LPWStr)] string name, [In] ref object value);
    }

    // AM_MEDIA_TYPE
    [StructLayout(LayoutKind.Sequential)]
    internal struct AMMediaType
    {
        /// <summary>
        /// Field order and types must match the native AM_MEDIA_TYPE, since Marshal.PtrToStructure
        /// and StructureToPtr copy it by sequential layout; the Bool fields are 4-byte Win32 BOOLs,
        /// and pbFormat points to cbFormat bytes of the block formatType names.
        /// </summary>
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr pUnk;
        public int cbFormat;
        public IntPtr pbFormat;
    }

    // Counted array of GUIDs (property page CLSIDs), allocated with CoTaskMemAlloc.
    [StructLayout(LayoutKind.Sequential)]
    internal struct CAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }
}
