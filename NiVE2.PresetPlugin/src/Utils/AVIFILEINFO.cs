/*
 * Receives the file-wide details of an opened AVI file; the sequential layout keeps the fields in
 * native order.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVIFILEINFOW構造体
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AVIFILEINFO
	{
		public int dwMaxBytesPerSec;
		public int dwFlags;
		public int dwCaps;
		public int dwStreams;
		public int dwSuggestedBufferSize;
		public int dwWidth;
		public int dwHeight;
		/// <summary>
		/// dwRate divided by dwScale gives units per second, e.g. 30000 / 1001 is about 29.97
		/// frames per second.
		/// </summary>
		public int dwScale;
		public int dwRate;
		public int dwLength;
		public int dwEditCount;
		/// <summary>ファイルの種類 (WCHAR[64])</summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public short[] szFileType;
	}
}
