/*
 * COM interop declarations for a media filter-graph API: filters, the graph that holds them,
 * enumerators over pins, filters and media types, and audio/video control interfaces. They are
 * declared with ComImport, so a COM object obtained elsewhere can be cast to them and called
 * through its vtable. The FilterState enum in types.cs is used by GetState.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Methods are listed in vtable slot order, which is how an IUnknown-based ComImport interface
    /// binds; inserting, removing or reordering one sends every later call to the wrong slot.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
    interface IBaseFilter
    {
        /// <summary>
        /// With PreserveSig the raw HRESULT comes back as a uint instead of being turned into an
        /// exception, so callers must test it themselves.
        /// </summary>
        [PreserveSig]
        uint GetClassID(out Guid pClassID);
        [PreserveSig]
        uint Stop();
        [PreserveSig]
        uint Pause();
        [PreserveSig]
        uint Run(long tStart);
        /// <summary>
        /// The timeout bounds how long the call may wait for the state change; State is valid only
        /// when the returned code allows it.
        /// </summary>
        [PreserveSig]
        uint GetState(ushort dwMilliSecsTimeout, out FilterState State);
        [PreserveSig]
        uint SetSyncSource([In()] IReferenceClock pClock);
        [PreserveSig]
        uint GetSyncSource(out IReferenceClock pClock);
        [PreserveSig]
        uint EnumPins(out IEnumPins ppEnum);
        [PreserveSig]
        uint FindPin([In(), MarshalAs(UnmanagedType.LPWStr)] string Id, out IPin ppPin);
        /// <summary>
        /// FilterInfo is marshaled as a pointer to a structure that the callee fills in.
        /// </summary>
        [PreserveSig]
        uint QueryFilterInfo([In(), Out(), MarshalAs(UnmanagedType.LPStruct)] FilterInfo pInfo);
        /// <summary>
        /// The name is passed as a null-terminated UTF-16 string.
        /// </summary>
        [PreserveSig]
        uint JoinFilterGraph([In()] IFilterGraph pGraph, [In(), MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig]
        uint QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
    }

    /// <summary>
    /// The graph that filters are added to and whose pins are connected; the same slot-order rule
    /// applies here.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true), Guid("56a8689f-0ad4-11ce-b03a-0020af0ba770")]
    interface IFilterGraph
    {
        [PreserveSig]
        uint AddFilter([In()] IBaseFilter pFilter, [In(), MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig]
        uint RemoveFilter([In()] IBaseFilter pFilter);
        [PreserveSig]
        uint EnumFilters(out IEnumFilters ppEnum);
        [PreserveSig]
        uint FindFilterByName([In(), MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        /// <summary>
        /// Passes the media type by pointer to the structure; the call links an output pin straight
        /// to an input pin.
        /// </summary>
        [PreserveSig]
        uint ConnectDirect([In()] IPin ppinOut, [In()] IPin ppinIn,
            [In(), MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt);
        [PreserveSig]
        uint Reconnect([In()] IPin ppin);
        [PreserveSig]
        uint Disconnect([In()] IPin ppin);
        [PreserveSig]
        uint SetDefaultSyncSource();
    }

    /// <summary>
    /// Each Next call returns a count through pcFetched; under PreserveSig an end-of-sequence code
    /// comes back as a value, not an exception.
    /// </summary>
    [ComImport, ComVisible(true), Guid("89c31040-846b-11ce-97d3-00aa0055595a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumMediaTypes
    {
        [PreserveSig]
        uint Next(int cMediaTypes, [MarshalAs(UnmanagedType.LPStruct)] out PAMMediaType ppMediaTypes, out int pcFetched);
        [PreserveSig]
        uint Skip(int cMediaTypes);
        /// <summary>
        /// Reset and Clone lack PreserveSig, so a failing HRESULT from them is thrown as a
        /// COMException.
        /// </summary>
        void Reset();
        void Clone(out IEnumMediaTypes ppEnum);
    }

    /// <summary>
    /// A dual interface: the runtime puts the IDispatch slots ahead of these methods in the vtable,
    /// so the order below starts after them.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("56a868b3-0ad4-11ce-b03a-0020af0ba770")]
    interface IBasicAudio
    {
        [PreserveSig]
        uint put_Volume(int lVolume);
        [PreserveSig]
        uint get_Volume(out int plVolume);
        [PreserveSig]
        uint put_Balance(int lBalance);
        [PreserveSig]
        uint get_Balance(out int plBalance);
    }

    /// <summary>
    /// Dual as well; paired put_/get_ methods set and read source and destination rectangles one
    /// edge or size at a time.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true), Guid("56a868b5-0ad4-11ce-b03a-0020af0ba770")]
    interface IBasicVideo
    {
        [PreserveSig]
        uint AvgTimePerFrame(out double pAvgTimePerFrame);
        [PreserveSig]
        uint BitRate(out int pBitRate);
        [PreserveSig]
        uint BitErrorRate(out int pBitRate);
        [PreserveSig]
        uint VideoWidth(out int pVideoWidth);
        [PreserveSig]
        uint VideoHeight(out int pVideoHeight);
        [PreserveSig]
        uint put_SourceLeft(int SourceLeft);
        [PreserveSig]
        uint get_SourceLeft(out int pSourceLeft);
        [PreserveSig]
        uint put_SourceWidth(int SourceWidth);
        [PreserveSig]
        uint get_SourceWidth(out int pSourceWidth);
        [PreserveSig]
        uint put_SourceTop(int SourceTop);
        [PreserveSig]
        uint get_SourceTop(out int pSourceTop);
        [PreserveSig]
        uint put_SourceHeight(int SourceHeight);
        [PreserveSig]
        uint get_SourceHeight(out int pSourceHeight);
        [PreserveSig]
        uint put_DestinationLeft(int DestinationLeft);
        [PreserveSig]
        uint get_DestinationLeft(out int pDestinationLeft);
        [PreserveSig]
        uint put_DestinationWidth(int DestinationWidth);
        [PreserveSig]
        uint get_DestinationWidth(out int pDestinationWidth);
        [PreserveSig]
        uint put_DestinationTop(int DestinationTop);
        [PreserveSig]
        uint get_DestinationTop(out int pDestinationTop);
        [PreserveSig]
        uint put_DestinationHeight(int DestinationHeight);
        [PreserveSig]
        uint get_DestinationHeight(out int pDestinationHeight);
        [PreserveSig]
        uint SetSourcePosition(int left, int top, int width, int height);
        [PreserveSig]
        uint GetSourcePosition(out int left, out int top, out int width, out int height);
        [PreserveSig]
        uint SetDefaultSourcePosition();
        [PreserveSig]
        uint SetDestinationPosition(int left, int top, int width, int height);
        [PreserveSig]
        uint GetDestinationPosition(out int left, out int top, out int width, out int height);
        [PreserveSig]
        uint SetDefaultDestinationPosition();
        [PreserveSig]
        uint GetVideoSize(out int pWidth, out int pHeight);
        /// <summary>
        /// The caller allocates the palette buffer behind pPalette, and pRetrieved reports how many
        /// entries were written.
        /// </summary>
        [PreserveSig]
        uint GetVideoPaletteEntries(int StartIndex, int Entries, out int pRetrieved, IntPtr pPalette);
        /// <summary>
        /// The buffer size goes in and comes back by reference, and the caller owns the memory
        /// pImage points to.
        /// </summary>
        [PreserveSig]
        uint GetCurrentImage(ref int pBufferSize, IntPtr pDIBImage);
        /// <summary>
        /// The answer is carried only in the returned code, which PreserveSig keeps intact.
        /// </summary>
        [PreserveSig]
        uint IsUsingDefaultSource();
        [PreserveSig]
        uint IsUsingDefaultDestination();
    }

    /// <summary>
    /// Pin enumerator; one pin comes back per out slot, with pcFetched giving how many were
    /// returned.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true), Guid("56a86892-0ad4-11ce-b03a-0020af0ba770")]
    interface IEnumPins
    {
        [PreserveSig]
        uint Next(int cPins, out IPin ppPins, out int pcFetched);
        [PreserveSig]
        uint Skip(int cPins);
        void Reset();
        void Clone(out IEnumPins ppEnum);
    }

    /// <summary>
    /// Filter enumerator, with the same Next/Skip/Reset/Clone contract as the pin enumerator.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("56a86893-0ad4-11ce-b03a-0020af0ba770")]
    interface IEnumFilters
    {
        [PreserveSig]
        uint Next(int cFilters, out IBaseFilter ppFilter, out int pcFetched);
        [PreserveSig]
        uint Skip(int cFilters);
        void Reset();
        void Clone(out IEnumFilters ppEnum);
    }

}
