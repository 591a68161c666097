/*
 * Receives a DirectShow filter's name as a fixed 128-character inline buffer, along with a COM
 * reference to its graph that Dispose must release.
 */
using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// FILTER_INFO構造体
	/// </summary>
	/// <remarks>QueryFilterInfoが参照を加えたpGraphをDisposeで解放します。achNameはそのまま残ります</remarks>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class FilterInfo : IDisposable
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string achName;
		[MarshalAs(UnmanagedType.Interface)]
		public IFilterGraph pGraph;

		/// <summary>
		/// pGraphを解放します
		/// </summary>
		public void Dispose()
		{
			if (pGraph != null)
			{
				// Setting the field to null after release makes a second Dispose do nothing.
				Marshal.ReleaseComObject(pGraph);
				pGraph = null;
			}
		}
	}
}
