/*
 * Mirrors the DirectShow VIDEOINFOHEADER format block field for field in sequential layout, so it
 * can be marshalled to and from native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// VIDEOINFOHEADER構造体 (FORMAT_VideoInfoのフォーマットブロック)
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct VIDEOINFOHEADER
	{
		public RECT rcSource;
		public RECT rcTarget;
		public int dwBitRate;
		public int dwBitErrorRate;
		/// <summary>1フレームの時間(100ナノ秒単位)</summary>
		public long AvgTimePerFrame;
		public BITMAPINFOHEADER bmiHeader;
	}
}
