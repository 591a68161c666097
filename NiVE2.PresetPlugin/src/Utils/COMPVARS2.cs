/*
 * Holds a compressor choice from ICCompressorChoose. The value fields carry the choice, while the
 * handle and pointer fields point only at resources of the session that filled them.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// COMPVARS構造体 (ICCompressorChooseの圧縮設定)
	/// </summary>
	/// <remarks>VfwSettingの保存されるフィールドです</remarks>
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct COMPVARS2
	{
		public int cbSize;
		public uint dwFlags;
		public IntPtr hic;
		public uint fccType;
		public uint fccHandler;
		public IntPtr lpbiIn;
		public IntPtr lpbiOut;
		public IntPtr lpBitsOut;
		public IntPtr lpBitsPrev;
		public int lFrame;
		public int lKey;
		public int lDataRate;
		public int lQ;
		public int lKeyCount;
		public IntPtr lpState;
		public int cbState;
	}
}
