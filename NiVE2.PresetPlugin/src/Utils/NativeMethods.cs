/*
 * Declares managed COM views of DirectShow interfaces for building filter graphs, running and
 * seeking them, reading media samples and receiving graph events. Each interface is bound by its
 * GUID, and calls go through the native vtable, so members must stay in the exact native order;
 * inserting, removing or reordering one shifts every later slot onto the wrong function. Every
 * method carries PreserveSig, so most results are raw HRESULTs in the uint instead of exceptions,
 * and a failure code has the top bit set (0x80000000 or above).
 */
using System;
using System.Runtime.InteropServices;
#pragma warning disable 1591
namespace NiVE2.PresetPlugin.Utils {
    /// <summary>
    /// DirectShow フィルタ管理インターフェイス。
    /// </summary>
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IGraphBuilder {
        /// <summary>
        /// Slots run through the IFilterGraph methods first (AddFilter to SetDefaultSyncSource),
        /// then IGraphBuilder's own from Connect onward; the name given here is what
        /// FindFilterByName later matches.
        /// </summary>
        [PreserveSig()]
        uint AddFilter([In]IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)]string pName);
        [PreserveSig()]
        uint RemoveFilter(
            [In]IBaseFilter pFilter);
        [PreserveSig()]
        uint EnumFilters(
            out IEnumFilters ppEnum);
        [PreserveSig()]
        uint FindFilterByName(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pName,
            out IBaseFilter ppFilter);
        /// <summary>
        /// Joins the two pins directly with no intermediate filters, using pmt as the connection's
        /// media type.
        /// </summary>
        [PreserveSig()]
        uint ConnectDirect(
            [In]IPin ppinOut,
            [In]IPin ppinIn,
            [In, MarshalAs(UnmanagedType.LPStruct)]PAMMediaType pmt);
        [PreserveSig()]
        uint Reconnect(
            [In]IPin ppin
        );
        [PreserveSig()]
        uint Disconnect(
            [In]IPin ppin
        );
        [PreserveSig()]
        uint SetDefaultSyncSource();
        /// <summary>
        /// Unlike ConnectDirect, this may insert intermediate filters to reach a type both pins
        /// accept.
        /// </summary>
        [PreserveSig()]
        uint Connect(
            [In]IPin ppinOut,
            [In]IPin ppinIn
            );
        /// <summary>
        /// Builds the downstream chain from this output pin through to a renderer.
        /// </summary>
        [PreserveSig()]
        uint Render(
            [In]IPin ppinOut
            );
        /// <summary>
        /// The playlist argument is reserved by DirectShow.
        /// </summary>
        [PreserveSig()]
        uint RenderFile(
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFile,
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrPlayList
            );
        /// <summary>
        /// On success ppFilter holds the new source filter, already added to the graph.
        /// </summary>
        [PreserveSig()]
        uint AddSourceFilter(
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFilterName,
            out IBaseFilter ppFilter);
        [PreserveSig()]
        uint SetLogFile(
            IntPtr hFile);
        [PreserveSig()]
        uint Abort();
        [PreserveSig()]
        uint ShouldOperationContinue();
    }

    /// <summary>
    /// DirectShow フィルタ管理インターフェイス。
    /// </summary>
    [ComImport, Guid("36b73882-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IFilterGraph2 {
        /// <summary>
        /// Repeats every IGraphBuilder member in the same order because interop interfaces don't
        /// inherit vtable slots; the members specific to this interface start at
        /// AddSourceFilterForMoniker.
        /// </summary>
        [PreserveSig()]
        uint AddFilter([In]IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)]string pName);
        [PreserveSig()]
        uint RemoveFilter(
            [In]IBaseFilter pFilter);
        [PreserveSig()]
        uint EnumFilters(
            out IEnumFilters ppEnum);
        [PreserveSig()]
        uint FindFilterByName(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pName,
            out IBaseFilter ppFilter);
        [PreserveSig()]
        uint ConnectDirect(
            [In]IPin ppinOut,
            [In]IPin ppinIn,
            [In, MarshalAs(UnmanagedType.LPStruct)]PAMMediaType pmt);
        [PreserveSig()]
        uint Reconnect(
            [In]IPin ppin
        );
        [PreserveSig()]
        uint Disconnect(
            [In]IPin ppin
        );
        [PreserveSig()]
        uint SetDefaultSyncSource();
        [PreserveSig()]
        uint Connect(
            [In]IPin ppinOut,
            [In]IPin ppinIn
            );
        [PreserveSig()]
        uint Render(
            [In]IPin ppinOut
            );
        [PreserveSig()]
        uint RenderFile(
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFile,
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrPlayList
            );
        [PreserveSig()]
        uint AddSourceFilter(
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)]string lpcwstrFilterName,
            out IBaseFilter ppFilter);
        [PreserveSig()]
        uint SetLogFile(
            IntPtr hFile);
        [PreserveSig()]
        uint Abort();
        [PreserveSig()]
        uint ShouldOperationContinue();
        /// <summary>
        /// Creates a source filter from a moniker, binding it through the given bind context.
        /// </summary>
        [PreserveSig()]
        uint AddSourceFilterForMoniker(
            System.Runtime.InteropServices.ComTypes.IMoniker pMoniker,
            System.Runtime.InteropServices.ComTypes.IBindCtx pCtx,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName,
            out IBaseFilter ppFilter);
        /// <summary>
        /// Like Reconnect, but the pin is reconnected with the media type pmt.
        /// </summary>
        [PreserveSig()]
        uint ReconnectEx(
            [In]IPin ppin,
            [In, MarshalAs(UnmanagedType.LPStruct)]PAMMediaType pmt);
          /// <summary>
          /// Render with flags, such as limiting the chain to renderers already in the graph.
          /// </summary>
          [PreserveSig()]
         uint RenderEx(
             IPin pPinOut,
             uint dwFlags,
             ref uint pvContext);
    }

    /// <summary>
    /// Implemented by the caller and passed to IGraphConfig.Reconfigure, which calls Reconfigure
    /// here with the same pvContext and dwFlags once the graph is ready for changes.
    /// </summary>
    [ComImport, Guid("ade0fd60-d19d-11d2-abf6-00a0c905f375"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IGraphConfigCallback {
        [PreserveSig()]
        uint Reconfigure(IntPtr pvContext, uint dwFlags);
    }
    /// <summary>
    /// One buffer of media data passed between pins; times are in 100-nanosecond units, so a sample
    /// starting at 2 seconds has a start time of 20,000,000.
    /// </summary>
    [ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IMediaSample {
        /// <summary>
        /// Writes the address of the sample's own buffer into ppBuffer; that memory belongs to the
        /// sample, so it is usable only while the sample is held and only up to GetSize bytes.
        /// </summary>
        [PreserveSig()]
        uint GetPointer(ref IntPtr ppBuffer);
        /// <summary>
        /// Returns the buffer capacity itself rather than a status code; GetActualDataLength
        /// likewise returns the count of valid bytes, which can be smaller.
        /// </summary>
        [PreserveSig()]
        uint GetSize();
        [PreserveSig()]
        uint GetTime(out long pTimeStart, out long pTimeEnd);
        [PreserveSig()]
        uint SetTime(long pTimeStart, long pTimeEnd);
        /// <summary>
        /// S_OK (0) means yes and S_FALSE (1) means no, so compare with 0 instead of treating any
        /// nonzero result as an error; IsPreroll and IsDiscontinuity answer the same way.
        /// </summary>
        [PreserveSig()]
        uint IsSyncPoint();
        [PreserveSig()]
        uint SetSyncPoint(bool bIsSyncPoint);
        [PreserveSig()]
        uint IsPreroll();
        [PreserveSig()]
        uint SetPreroll(bool bIsPreroll);
        [PreserveSig()]
        uint GetActualDataLength();
        [PreserveSig()]
        uint SetActualDataLength(int lDataLen);

        /// <summary>
        /// Gives a media type only when it differs from the previous sample's.
        /// </summary>
        [PreserveSig()]
        uint GetMediaType(
            [Out(), MarshalAs(UnmanagedType.LPStruct)] out PAMMediaType ppMediaType);
        [PreserveSig()]
        uint SetMediaType(
            [In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pMediaType);

        [PreserveSig()]
        uint IsDiscontinuity();
        [PreserveSig()]
        uint SetDiscontinuity(bool bDiscontinuity);

        /// <summary>
        /// Media times are a stream position, such as frame numbers, separate from the presentation
        /// times in GetTime.
        /// </summary>
        [PreserveSig()]
        uint GetMediaTime(ref long pTimeStart, ref long pTimeEnd);
        [PreserveSig()]
        uint SetMediaTime(long pTimeStart, long pTimeEnd);
    }
    /// <summary>
    /// Begins with GetClassID because the native interface derives from IPersist; dropping it would
    /// move Stop and every later slot down by one.
    /// </summary>
    [ComImport, Guid("56a86899-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IMediaFilter {
        [PreserveSig()]
        uint GetClassID(out Guid pClassID);
        [PreserveSig()]
        uint Stop();
        [PreserveSig()]
        uint Pause();
        /// <summary>
        /// tStart is the reference-clock time that maps to stream time zero.
        /// </summary>
        [PreserveSig()]
        uint Run(long tStart);
        /// <summary>
        /// A state change still in progress when the timeout runs out is reported with a success
        /// code other than S_OK.
        /// </summary>
        [PreserveSig()]
        uint GetState(ushort dwMilliSecsTimeout, out FilterState State);
        [PreserveSig()]
        uint SetSyncSource([In] IReferenceClock pClock);
        [PreserveSig()]
        uint GetSyncSource(out IReferenceClock pClock);
    }
    [ComImport, Guid("0000010c-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IPersist {
        [PreserveSig()]
        uint GetClassID(out Guid pClassID);
    }
    /// <summary>
    /// Declared dual, so the runtime accounts for the IDispatch slots that come before Run in the
    /// native vtable; declaring it IUnknown would misalign every call.
    /// </summary>
    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true)]
    internal interface IMediaControl {
        [PreserveSig()]
        uint Run();
        [PreserveSig()]
        uint Pause();
        [PreserveSig()]
        uint Stop();
        /// <summary>
        /// msTimeout of -1 (INFINITE as a signed int) waits until the state settles, and 0 returns
        /// at once.
        /// </summary>
        [PreserveSig()]
        uint GetState(int msTimeout, out FilterState pfs);

        [PreserveSig()]
        uint RenderFile(string strFilename);
        /// <summary>
        /// The filter comes back as an IDispatch object rather than as IBaseFilter.
        /// </summary>
        [PreserveSig()]
        uint AddSourceFilter(string strFilename,
          [Out(), MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        [PreserveSig()]
        uint get_FilterCollection(
          [Out(), MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        //既定レジストリのフィルタの登録済みフィルタの列挙体を取得します。
        [PreserveSig()]
        uint get_RegFilterCollection(
          [Out(), MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        /// <summary>
        /// Pauses so filters cue their data, then stops.
        /// </summary>
        [PreserveSig()]
        uint StopWhenReady();
    }
    /// <summary>
    /// Dual like IMediaControl; events queue in the graph and are read one at a time with GetEvent.
    /// </summary>
    [ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true)]
    internal interface IMediaEvent {
        [PreserveSig()]
        uint GetEventHandle(out IntPtr hEvent);
        /// <summary>
        /// Each successful call must be followed by FreeEventParams with the same three values,
        /// since the parameters can own memory; msTimeout 0 polls without waiting.
        /// </summary>
        [PreserveSig()]
        uint GetEvent(out ECEventCode lEventCode, out int lParam1, out int lParam2, int msTimeout);
        /// <summary>
        /// Blocks up to msTimeout milliseconds for playback to finish, and fails if the time runs
        /// out first.
        /// </summary>
        [PreserveSig()]
        uint WaitForCompletion(int msTimeout, out ECEventCode pEvCode);

        /// <summary>
        /// Stops the graph handling this code itself, so the event reaches GetEvent instead.
        /// </summary>
        [PreserveSig()]
        uint CancelDefaultHandling(ECEventCode lEvCode);
        [PreserveSig()]
        uint RestoreDefaultHandling(ECEventCode lEvCode);
        [PreserveSig()]
        uint FreeEventParams(ECEventCode lEvCode, int lParam1, int lParam2);
    }
    /// <summary>
    /// Repeats the six IMediaEvent members in the same slot order, with event codes as plain ints,
    /// then adds the window notification methods.
    /// </summary>
    [ComImport, Guid("56a868c0-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true)]
    internal interface IMediaEventEx {
        [PreserveSig()]
        uint GetEventHandle(out IntPtr hEvent);
        [PreserveSig()]
        uint GetEvent(out int lEventCode, out int lParam1, out int lParam2, int msTimeout);
        [PreserveSig()]
        uint WaitForCompletion(int msTimeout, out int pEvCode);

        [PreserveSig()]
        uint CancelDefaultHandling(int lEvCode);
        [PreserveSig()]
        uint RestoreDefaultHandling(int lEvCode);
        [PreserveSig()]
        uint FreeEventParams(int lEvCode, int lParam1, int lParam2);


        /// <summary>
        /// Posts lMsg to hwnd whenever events are queued, with lInstanceData as the message lParam.
        /// </summary>
        [PreserveSig()]
        uint SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
        /// <summary>
        /// A flag value of 1 turns event signalling off, so queued events must then be polled.
        /// </summary>
        [PreserveSig()]
        uint SetNotifyFlags(int lNoNotifyFlags);
        [PreserveSig()]
        uint GetNotifyFlags(out int lplNoNotifyFlags);
    }
    /// <summary>
    /// Lets a running graph be rebuilt without stopping; each long operation can be cancelled by
    /// signalling the abort event handle.
    /// </summary>
    [ComImport, Guid("03A1EB8E-32BF-4245-8502-114D08A9CB88"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IGraphConfig {
        [PreserveSig()]
        uint Reconnect(
            IPin pOutputPin,
            IPin pInputPin,
            [In, MarshalAs(UnmanagedType.LPStruct)]PAMMediaType pmtFirstConnection,
            IBaseFilter pUsingFilter,
            IntPtr hAbortEvent,
            uint dwFlags);
        /// <summary>
        /// Calls pCallback.Reconfigure with pvContext and dwFlags unchanged while the graph is held
        /// for the change.
        /// </summary>
        [PreserveSig()]
        uint Reconfigure(
            IGraphConfigCallback pCallback,
            IntPtr pvContext,
            uint dwFlags,
            IntPtr hAbortEvent);
        /// <summary>
        /// Cached filters are kept out of the active graph for reuse by later reconnections.
        /// </summary>
        [PreserveSig()]
        uint AddFilterToCache(IBaseFilter pFilter);

        [PreserveSig()]
        uint EnumCacheFilter(out IEnumFilters pEnum);
        [PreserveSig()]
        uint RemoveFilterFromCache(IBaseFilter pFilter);

        [PreserveSig()]
        uint GetStartTime(out long prtStart);
        /// <summary>
        /// Drains data still waiting upstream of pOutputPin before the connection is changed.
        /// </summary>
        [PreserveSig()]
        uint PushThroughData(IPin pOutputPin, IPinConnection pConnection, IntPtr hEventAbort);
        [PreserveSig()]
        uint SetFilterFlags(IBaseFilter pFilter, uint dwFlags);
        [PreserveSig()]
        uint GetFilterFlags(IBaseFilter pFilter, out uint pdwFlags);
        [PreserveSig()]
        uint RemoveFilterEx(IBaseFilter pFilter, uint Flags);
    }
    /// <summary>
    /// Positions are in the current time format, 100-nanosecond units by default, so 5 seconds is
    /// 50,000,000.
    /// </summary>
    [ComImport, Guid("36b73880-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    internal interface IMediaSeeking {
        [PreserveSig()]
        uint GetCapabilities(out AMSeekingCapabilities pCapabilities);
        /// <summary>
        /// On return pCapabilities holds only the requested capabilities that are supported.
        /// </summary>
        [PreserveSig()]
        uint CheckCapabilities(ref AMSeekingCapabilities pCapabilities);
        [PreserveSig()]
        uint IsFormatSupported([In]ref Guid pFormat);
        [PreserveSig()]
        uint QueryPreferredFormat(out Guid pFormat);
        [PreserveSig()]
        uint GetTimeFormat(out Guid pFormat);
        [PreserveSig()]
        uint IsUsingTimeFormat([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        [PreserveSig()]
        uint SetTimeFormat([In] ref Guid pFormat);
        [PreserveSig()]
         uint GetDuration(out long pDuration);
        [PreserveSig()]
        uint GetStopPosition(out long pStop);
        [PreserveSig()]
        uint GetCurrentPosition(out long pCurrent);
        /// <summary>
        /// Converts Source from pSourceFormat units into pTargetFormat units, writing the result to
        /// pTarget.
        /// </summary>
        [PreserveSig()]
        uint ConvertTimeFormat(out long pTarget, [In] ref Guid pTargetFormat, long Source, [In] ref Guid pSourceFormat);
        /// <summary>
        /// Each position has its own flags saying how it is applied; the in/out marshaling lets the
        /// graph write updated positions back into the objects passed in.
        /// </summary>
        [PreserveSig()]
         uint SetPositions([In][Out()][MarshalAs(UnmanagedType.LPStruct)]LPLong pCurrent, AMSeekingFlags dwCurrentFlags, [In][Out()][MarshalAs(UnmanagedType.LPStruct)]LPLong pStop, AMSeekingFlags dwStopFlags);
         [PreserveSig()]
         uint GetPositions(out long pCurrent, out long pStop);
         [PreserveSig()]
         uint GetAvailable(out long pEarliest, out long pLatest);
         /// <summary>
         /// 1.0 is normal speed and 2.0 plays twice as fast.
         /// </summary>
         [PreserveSig()]
         uint SetRate(double dRate);
         [PreserveSig()]
         uint GetRate(out double pdRate);
         [PreserveSig()]
         uint GetPreroll(out long pllPreroll);


    }
}
#pragma warning restore 1591
