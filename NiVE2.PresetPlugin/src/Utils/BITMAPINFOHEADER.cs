/*
 * Describes a bitmap's size and pixel format for Video for Windows calls. biSize must hold the
 * structure's own size, which is 40 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// BITMAPINFOHEADER構造体 (40バイト)
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BITMAPINFOHEADER
	{
		public uint biSize;
		public int biWidth;
		public int biHeight;
		public short biPlanes;
		public short biBitCount;
		public uint biCompression;
		public uint biSizeImage;
		public int biXPelsPerMeter;
		public int biYPelsPerMeter;
		public uint biClrUsed;
		public uint biClrImportant;
	}
}
