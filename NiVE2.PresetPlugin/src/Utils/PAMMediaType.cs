/*
 * Mirrors the DirectShow AM_MEDIA_TYPE layout for marshalling; Dispose frees the format block and
 * releases pUnk.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AM_MEDIA_TYPE構造体
	/// </summary>
	/// <remarks>Disposeでフォーマットブロックを解放します(FreeMediaType相当)</remarks>
	[StructLayout(LayoutKind.Sequential)]
	public class PAMMediaType : IDisposable
	{
		public Guid majortype;
		public Guid subtype;
		[MarshalAs(UnmanagedType.Bool)]
		public bool bFixedSizeSamples;
		[MarshalAs(UnmanagedType.Bool)]
		public bool bTemporalCompression;
		public int lSampleSize;
		public Guid formattype;
		public IntPtr pUnk;
		public int cbFormat;
		public IntPtr pbFormat;

		/// <summary>
		/// フォーマットブロックとpUnkを解放します
		/// </summary>
		public void Dispose()
		{
			// The format block is allocated by the filter with CoTaskMemAlloc.
			if (cbFormat != 0)
			{
				Marshal.FreeCoTaskMem(pbFormat);
				// The free depends on cbFormat, so zeroing it makes a second Dispose skip
				// pbFormat.
				cbFormat = 0;
				pbFormat = IntPtr.Zero;
			}
			if (pUnk != IntPtr.Zero)
			{
				Marshal.Release(pUnk);
				// Clearing pUnk keeps a repeat Dispose from releasing the same reference twice.
				pUnk = IntPtr.Zero;
			}
		}
	}
}
