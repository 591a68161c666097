/*
 * One long, passed to native code by reference as a pointer to it.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// LONGLONGへのポインタとして渡す値
	/// </summary>
	/// <remarks>nullを渡すとNULLポインタになります</remarks>
	[StructLayout(LayoutKind.Sequential)]
	public class LPLong
	{
		public long Value;

		public LPLong(long value)
		{
			this.Value = value;
		}
	}
}
