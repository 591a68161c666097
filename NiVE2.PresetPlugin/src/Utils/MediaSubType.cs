using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// DirectShowのサブタイプ
	/// </summary>
	internal static class MediaSubType
	{
		/// <summary>MEDIASUBTYPE_RGB32</summary>
		public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");

		/// <summary>MEDIASUBTYPE_PCM</summary>
		public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00aa00389b71");
	}
}
