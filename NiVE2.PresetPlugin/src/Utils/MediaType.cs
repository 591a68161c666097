using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// DirectShowのメジャータイプ
	/// </summary>
	internal static class MediaType
	{
		/// <summary>MEDIATYPE_Video</summary>
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");

		/// <summary>MEDIATYPE_Audio</summary>
		public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
	}
}
