/*
 * Mirrors the Win32 compression options of an AVI stream field for field in declaration order, so
 * the struct can be passed to AVIFile calls by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVICOMPRESSOPTIONS構造体
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AVICOMPRESSOPTIONS
	{
		public uint fccType;
		public uint fccHandler;
		public uint dwKeyFrameEvery;
		public uint dwQuality;
		public uint dwBytesPerSecond;
		public uint dwFlags;
		public IntPtr lpFormat;
		/// <summary>
		/// cbFormat is the byte length of the block that lpFormat points to.
		/// </summary>
		public uint cbFormat;
		/// <summary>コーデックの状態データ (ICM_SETSTATEで渡すもの)</summary>
		public IntPtr lpParms;
		public uint cbParms;
		public uint dwInterleaveEvery;
	}
}
