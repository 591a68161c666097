/*
 * Declares COM bindings for a sample grabber and its callback: a caller sets media type and
 * buffering, then polls GetCurrentBuffer or registers an ISampleGrabberCB called per sample.
 */
using System.Runtime.InteropServices;
using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// ISampleGrabber
	/// </summary>
	[Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComVisible(true), ComImport]
	internal interface ISampleGrabber
	{
		[PreserveSig]
		uint SetOneShot([In] bool OneShot);
		[PreserveSig]
		uint SetMediaType([In, MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pType);
		[PreserveSig]
		uint GetConnectedMediaType([Out,MarshalAs(UnmanagedType.LPStruct)] PAMMediaType pType);
		[PreserveSig]
		uint SetBufferSamples([In] bool BufferThem);
		/// <summary>
		/// pBufferSize goes in as the buffer's capacity and returns the byte count written to
		/// pBuffer.
		/// </summary>
		[PreserveSig]
		uint GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer);
		[PreserveSig]
		uint GetCurrentSample(IntPtr ppSample);
		/// <summary>
		/// WhichMethodToCallback selects the callback: 0 routes samples to SampleCB, 1 to BufferCB.
		/// </summary>
		[PreserveSig]
		uint SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
	}

	/// <summary>ISampleGrabberCB interface</summary>
	[ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
	ComVisible(true)]
	internal interface ISampleGrabberCB
	{
		[PreserveSig]
		uint SampleCB(double SampleTime, IMediaSample pSample);
		[PreserveSig]
		uint BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
	}
}
