/*
 * Declares the fields in native order with 2-byte packing, so the struct's memory form matches the
 * native structure field for field.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.Utils
{
	/// <summary>
	/// The Win32 WAVEFORMATEX layout.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct WAVEFORMATEX
	{
		public short wFormatTag;
		public short nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short nBlockAlign;
		public short wBitsPerSample;
		public short cbSize;
	}
}
