using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// <p>IQualityControl interface.</p>
	/// <p>Adjusts the quality of a filter's output based on notifications sent to this interface.</p>
	/// <p>Filters that implement this interface monitor their performance and send quality messages to indicate how well they are keeping up with the data flow.
	/// These messages travel upstream (against the direction of data flow).</p>
	/// </summary>
	[Guid("56a868a5-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true), ComImport]
	interface IQualityControl
	{
		/// <summary>Notifies a filter of the quality of its samples.</summary>
		[PreserveSig]
		uint Notify( IBaseFilter pSelf, [In] Quality q );
		/// <summary>Sets the IQualityControl interface that will receive quality messages sent by this object. Filters can either send messages to the previous stage in the filtergraph or handle the messages themselves, until messages reach the downstream audio or video renderer hardware device. The default behavior of an audio or video renderer is to prevent the dropping of samples. To correctly handle quality messages, audio and video renderers must be specifically authored to allow sample dropping.</summary>
		[PreserveSig]
		uint SetSink( IQualityControl piqc );
	}

	/// <summary>QualityMessageType enumeration.</summary>
	enum QualityMessageType
	{
		/// <summary>Data was not sent quickly enough.</summary>
		Famine,
		/// <summary>Too much data.</summary>
		Flood
	}

	/// <summary>The Quality structure contains a quality message sent through the IQualityControl interface.</summary>
	[StructLayout ( LayoutKind.Sequential, CharSet=CharSet.Auto )]
	struct Quality 
	{
		/// <summary>This member specifies the type of quality message; it is set to either Famine or Flood.</summary>
		public QualityMessageType Type;
		/// <summary>This member indicates how much to adapt, in one-thousandths (per mille) of the current rate. For example, a value of 900 means that the intended use should use only 90% of its resources. A value of 1100 means that the intended use should use 110% of available resources.</summary>
		public int Proportion;
		/// <summary>This member contains the amount by which a sample was late. If negative, the sample was early.</summary>
		public long Late;
		/// <summary>This member contains the stream time at which the sample was sent to the clock.</summary>
		public long TimeStamp;
	}
}
