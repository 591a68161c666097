using System.Runtime.InteropServices;
using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// IReferenceClock interface.
	/// <p>Defines methods for creating time advise notifications, obtaining the current time, and canceling a time advise notification.</p>
	/// <p>The DirectShow sample rendering logic uses this interface to obtain and subscribe to the active clock for a filter graph.
	/// You can use this interface to implement a custom reference clock.
	/// All reference clocks must expose this interface (through the Clock object in the class table for the filter graph).</p>
	/// <p>For more information about reference clocks, and a list of all exported DirectShow reference clocks,
	/// see <a href="Mod-Quartz#Filter_Graph_Clocks" title="wikilink">Filter Graph Clocks</a>.
	/// For information about integrating clock details with a stream's sample data, see <a href="Mod-Quartz#Stream_Time" title="wikilink">Stream Time</a> and <a href="Mod-Quartz#Timing_Sample_Data" title="wikilink">Timing Sample Data</a>.</p>
	/// </summary>
	[Guid("56a86897-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true), ComImport]
	internal interface IReferenceClock
	{
		/// <summary>Retrieves the current reference time.</summary>
		[PreserveSig]
		uint GetTime( [Out, MarshalAs(UnmanagedType.I8)] out long pTime );
		/// <summary>Creates a one-shot advise time notification.</summary>
		[PreserveSig]
		uint AdviseTime( [In, MarshalAs(UnmanagedType.I8)] long baseTime, [In, MarshalAs(UnmanagedType.I8)] long streamTime, [In] IntPtr hEvent, [Out] out IntPtr pdwAdviseCookie );
		/// <summary>Creates a periodic time notification.</summary>
		[PreserveSig]
		uint AdvisePeriodic( [In, MarshalAs(UnmanagedType.I8)] long startTime, [In, MarshalAs(UnmanagedType.I8)] long periodTime, [In] IntPtr hSemaphore, [Out] out IntPtr pdwAdviseCookie );
		/// <summary>Cancels a time notification that was previously set by the IReferenceClock::AdviseTime or IReferenceClock::AdvisePeriodic method.</summary>
		[PreserveSig]
		uint Unadvise( [In] IntPtr dwAdviseCookie );
	}
}
