using System;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVICOMPRESSOPTIONSへのポインタ (AVISaveOptionsのLPAVICOMPRESSOPTIONS配列の1要素)
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PAVICOMPRESSOPTIONS
	{
		/// <summary>AVICOMPRESSOPTIONSを指すポインタ</summary>
		public IntPtr lpOptions;
	}
}
