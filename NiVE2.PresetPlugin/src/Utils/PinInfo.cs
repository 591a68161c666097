/*
 * Mirrors PIN_INFO for marshalling: the owning filter, the pin direction and a name stored inline
 * as 128 UTF-16 characters.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// PIN_INFO構造体
	/// </summary>
	/// <remarks>QueryPinInfoが参照を加えたpFilterをDisposeで解放します</remarks>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class PinInfo : IDisposable
	{
		[MarshalAs(UnmanagedType.Interface)]
		public IBaseFilter pFilter;
		public PinDirection dir;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string achName;

		/// <summary>
		/// pFilterを解放します
		/// </summary>
		public void Dispose()
		{
			if (pFilter != null)
			{
				Marshal.ReleaseComObject(pFilter);
				// Nulling the field makes a second Dispose release nothing.
				pFilter = null;
			}
		}
	}
}
