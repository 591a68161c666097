/*
 * Receives the header of one stream in an AVI file; the sequential layout, with the nested RECT,
 * keeps every field at its native offset.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVISTREAMINFOW構造体
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AVISTREAMINFO
	{
		/// <summary>
		/// A FOURCC packed little-endian into an int, naming the stream's kind.
		/// </summary>
		public int fccType;
		public int fccHandler;
		public int dwFlags;
		public int dwCaps;
		public short wPriority;
		public short wLanguage;
		/// <summary>
		/// dwRate / dwScale is the stream's rate, e.g. 30 / 1 for 30 frames per second.
		/// </summary>
		public int dwScale;
		public int dwRate;
		public int dwStart;
		public int dwLength;
		public int dwInitialFrames;
		public int dwSuggestedBufferSize;
		public int dwQuality;
		public int dwSampleSize;
		public RECT rcFrame;
		public int dwEditCount;
		public int dwFormatChangeCount;
		/// <summary>ストリーム名 (WCHAR[64])</summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public short[] szName;
	}
}
