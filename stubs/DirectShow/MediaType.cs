// Stand-in for DirectShow, part of DirectShow.Stub: media types (AM_MEDIA_TYPE) and media samples as
// they pass between the stand-in's pins.
using System;
using System.Runtime.InteropServices;

namespace DirectShow.Stub
{
	[StructLayout(LayoutKind.Sequential)]
	struct AM_MEDIA_TYPE
	{
		public Guid majortype;
		public Guid subtype;
		public int bFixedSizeSamples;
		public int bTemporalCompression;
		public int lSampleSize;
		public Guid formattype;
		public IntPtr pUnk;
		public int cbFormat;
		public IntPtr pbFormat;
	}

	/// <summary>
	/// A media type: major type, subtype, format type and the format block (VIDEOINFOHEADER or
	/// WAVEFORMATEX bytes).
	/// </summary>
	class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
		public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
		public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
		public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");
		public static readonly Guid PCM = FourCC(1);
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
		public static readonly Guid WaveFormatEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");

		public Guid Major, Sub, Format;
		public byte[] FormatBlock = new byte[0];

		/// <summary>
		/// The subtype DirectShow derives from a FOURCC or a WAVE format tag.
		/// </summary>
		public static Guid FourCC(int code)
		{
			return new Guid(code, 0, 0x10, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
		}

		/// <summary>
		/// Reads the three GUIDs of an AM_MEDIA_TYPE (as ISampleGrabber.SetMediaType takes them).
		/// </summary>
		public static MediaType Read(IntPtr pmt)
		{
			var mt = (AM_MEDIA_TYPE)Marshal.PtrToStructure(pmt, typeof(AM_MEDIA_TYPE));
			return new MediaType { Major = mt.majortype, Sub = mt.subtype, Format = mt.formattype };
		}

		/// <summary>
		/// Fills an AM_MEDIA_TYPE; the format block is the caller's to free (CoTaskMemFree).
		/// </summary>
		public void Write(IntPtr pmt)
		{
			var mt = new AM_MEDIA_TYPE { majortype = Major, subtype = Sub, formattype = Format, bFixedSizeSamples = 1, cbFormat = FormatBlock.Length };
			// A little more than the block, so that a reader of a padded structure (WAVEFORMATEX is
			// 18 bytes, its structure 20) stays inside the allocation.
			mt.pbFormat = Marshal.AllocCoTaskMem(FormatBlock.Length + 8);
			Marshal.Copy(new byte[FormatBlock.Length + 8], 0, mt.pbFormat, FormatBlock.Length + 8);
			Marshal.Copy(FormatBlock, 0, mt.pbFormat, FormatBlock.Length);
			Marshal.StructureToPtr(mt, pmt, false);
		}

		/// <summary>
		/// Whether this type, as a filter's wish, takes the offered one (an empty GUID takes any).
		/// </summary>
		public bool Takes(MediaType offered)
		{
			return (Major == Guid.Empty || Major == offered.Major) &&
				(Sub == Guid.Empty || Sub == offered.Sub) &&
				(Format == Guid.Empty || Format == offered.Format);
		}

		/// <summary>
		/// Uncompressed RGB video in a VIDEOINFOHEADER, as renderers and the AVI decompressor take it.
		/// </summary>
		public bool IsRgb
		{
			get { return Major == Video && (Sub == RGB24 || Sub == RGB32) && Format == VideoInfo; }
		}

		public bool IsPcm
		{
			get { return Major == Audio && Sub == PCM && Format == WaveFormatEx; }
		}
	}

	/// <summary>
	/// A media sample: its stream time span (100 ns units) and its data, read when first asked for.
	/// </summary>
	class Sample
	{
		public long Start, End;
		private Func<byte[]> read;
		private byte[] data;

		public Sample(long start, long end, Func<byte[]> read)
		{
			Start = start;
			End = end;
			this.read = read;
		}

		public byte[] Data
		{
			get { return data ?? (data = read()); }
		}
	}
}
