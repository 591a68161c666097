using System.Runtime.InteropServices;
using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// IPin interface.
	/// <p>Communicates between two <a href="Mod-Quartz#Filter" title="wikilink">Filters</a> across their connection.</p>
	/// <p>Connecting two filters causes two IPin interfaces to come into being - one output pin on the upstream filter (the first filter in the graph), and one input pin on the downstream filter (the second filter in the graph).
	/// Each filter is responsible for creating and managing its own pins.</p>
	/// </summary>
	[Guid("56a86891-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true), ComImport]
	interface IPin
	{
		/// <summary>Connects the output pin to the specified receiver.</summary>
		[PreserveSig]
		uint Connect( [In] IPin pReceivePin, [In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt );
		/// <summary>For input pins, accepts connections from compatible output pins.</summary>
		[PreserveSig]
		uint ReceiveConnection( [In] IPin pConnector, [In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt );
		/// <summary>Disconnects any existing connection on the pin. It is an error to call this method on an input pin.</summary>
		[PreserveSig]
		uint Disconnect( );
		/// <summary>Gets the interface pointer of the pin to which this output pin is connected.</summary>
		[PreserveSig]
		uint ConnectedTo( [Out] out IPin pPin );
		/// <summary>Gets the media type of the current pin connection.</summary>
		[PreserveSig]
		uint ConnectionMediaType( [In, Out, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt );
		/// <summary>Gets information about this pin.</summary>
		[PreserveSig]
		uint QueryPinInfo( [In, Out, MarshalAs(UnmanagedType.LPStruct)] PinInfo pInfo );
		/// <summary>Gets the direction in which data flows from this pin.</summary>
		[PreserveSig]
		uint QueryDirection( [Out] out PinDirection pPinDir );
		/// <summary>Gets an id string for this pin.</summary>
		[PreserveSig]
		uint QueryId( [Out, MarshalAs(UnmanagedType.LPWStr)] out string Id );
		/// <summary>Determines whether the pin can support the specified media type.</summary>
		[PreserveSig]
		uint QueryAccept( [In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt );
		/// <summary>Determines which media type, or types, the pin currently prefers.</summary>
		[PreserveSig]
		uint EnumMediaTypes( [Out] out IEnumMediaTypes ppEnum );
		/// <summary>This method is reserved for future use and must return the E_NOTIMPL error code.</summary>
		[PreserveSig]
		uint QueryInternalConnections( IntPtr apPin, ref int nPin );
		/// <summary>Notifies the pin that no more data is to be expected.</summary>
		[PreserveSig]
		uint EndOfStream( );
		/// <summary>Begins a flush operation.</summary>
		[PreserveSig]
		uint BeginFlush( );
		/// <summary>Ends a flush operation.</summary>
		[PreserveSig]
		uint EndFlush( );
		/// <summary>Indicates a change in the sample data that will arrive.</summary>
		[PreserveSig]
		uint NewSegment(long tStart, long tStop, double dRate);
	}

    /// <summary>
    /// Binds the connection-control interface by its fixed interface id; only the declaration order
    /// of the methods below decides which vtable slot each call reaches, so they must not be
    /// reordered.
    /// </summary>
    [Guid("4a9a62d3-27d4-403d-91e9-89f540e55534")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true), ComImport]
    interface IPinConnection
    {
        /// <summary>
        /// Returns a raw HRESULT, because PreserveSig stops failure codes from becoming exceptions;
        /// callers must check the value themselves.
        /// </summary>
        [PreserveSig]
        uint DynamicQueryAccept( [In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pmt );

        /// <summary>
        /// The event handle is passed through unchanged as an IntPtr, so the caller keeps ownership
        /// and must keep it open while the notification can still fire.
        /// </summary>
        [PreserveSig]
        uint NotifyEndOfStream(IntPtr hNotifyEvent);

        /// <summary>
        /// The answer comes back as the HRESULT itself rather than as an out value, so compare it
        /// against S_OK and S_FALSE, not just against failure.
        /// </summary>
        [PreserveSig]
        uint IsEndPin();

        [PreserveSig]
        uint DynamicDisconnect();
    }
    

    /// <summary>
    /// Marked not visible to COM because it is only marshalled as a plain integer; Input must stay
    /// 0 and Output 1 to match the native values.
    /// </summary>
    [ComVisible(false)]
    enum PinDirection
    {
        Input,
        Output
    }
}
