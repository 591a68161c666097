using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// DirectShowのCOMクラスのCLSIDと、そのインスタンスの生成
	/// </summary>
	internal static class Clsid
	{
		/// <summary>CLSID_FilterGraph</summary>
		public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");

		/// <summary>CLSID_SampleGrabber</summary>
		public static readonly Guid SampleGrabber = new Guid("c1f400a0-3f08-11d3-9f0b-006008039e37");

		/// <summary>CLSID_NullRenderer</summary>
		public static readonly Guid NullRenderer = new Guid("c1f400a4-3f08-11d3-9f0b-006008039e37");

		/// <summary>CLSID_AVIDec</summary>
		public static readonly Guid AviDec = new Guid("cf49d4e0-1115-11ce-b03a-0020af0ba770");

		/// <summary>
		/// CLSIDからCOMオブジェクトを生成します
		/// </summary>
		/// <param name="clsid">生成するクラスのCLSID</param>
		/// <returns>生成したオブジェクト。生成できなければnull</returns>
		public static object GetComObjectFromCLSID(Guid clsid)
		{
			try
			{
				// Off Windows there is no COM, and some Mono builds abort instead of throwing when
				// the class is created, so it is not tried there.
				if (Environment.OSVersion.Platform != PlatformID.Win32NT)
					throw new PlatformNotSupportedException();
				return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
			}
			catch (Exception)
			{
				// COM is not available (as under Mono): the DirectShow stand-in beside the program
				// (DirectShow.Stub) creates the class. A class neither has gives null, which the
				// callers test for.
				try
				{
					IntPtr unknown = (IntPtr)System.Reflection.Assembly.Load("DirectShow.Stub").GetType("DirectShow.Stub.ClassFactory").GetMethod("CreateInstance").Invoke(null, new object[] { clsid });
					if (unknown == IntPtr.Zero)
						return null;
					object o = Marshal.GetObjectForIUnknown(unknown);
					Marshal.Release(unknown);
					return o;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
	}
}
