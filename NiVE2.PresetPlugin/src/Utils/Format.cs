using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// DirectShowのフォーマットタイプ
	/// </summary>
	internal static class Format
	{
		/// <summary>FORMAT_VideoInfo (VIDEOINFOHEADER)</summary>
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");

		/// <summary>FORMAT_WaveFormatEx (WAVEFORMATEX)</summary>
		public static readonly Guid WaveFormatEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
	}
}
