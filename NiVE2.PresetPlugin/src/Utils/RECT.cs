/*
 * Mirrors the Win32 RECT layout: four 32-bit edges in left, top, right, bottom order.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// RECT構造体
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public uint left;
		public uint top;
		public uint right;
		public uint bottom;
	}
}
