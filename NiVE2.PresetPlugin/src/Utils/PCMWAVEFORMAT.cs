/*
 * Lays out PCMWAVEFORMAT as 16 bytes: the WAVEFORMAT fields at offsets 0 to 12, then
 * wBitsPerSample at 14.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// PCMWAVEFORMAT構造体 (WAVEFORMATの後にwBitsPerSample)
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct PCMWAVEFORMAT
	{
		public short wFormatTag;
		public short nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short nBlockAlign;
		public short wBitsPerSample;
	}
}
