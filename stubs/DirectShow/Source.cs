// Stand-in for DirectShow, part of DirectShow.Stub: the file source the filter graph puts in for
// RenderFile, reading RIFF AVI (as the AVI Splitter) and RIFF WAVE files (as the Wave Parser). It gives
// an output pin per stream with the stream's own media type and pushes the stream's samples with
// their stream times; which of them can be decoded is up to the filters they reach.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DirectShow.Stub
{
	/// <summary>
	/// A stream of the file: its media type and its samples (file offset, size, time span).
	/// </summary>
	class MediaStream
	{
		public MediaType Type;
		public Pin Pin;
		public readonly List<long> Offsets = new List<long>();
		public readonly List<int> Sizes = new List<int>();
		public readonly List<long> Times = new List<long>();
		// Video: 100 ns per frame as scale/rate; audio: the bytes of a second and of a block.
		public long Scale, Rate;
		public int BytesPerSecond, BlockAlign;
		public long Position;

		public bool IsVideo
		{
			get { return Type.Major == MediaType.Video; }
		}

		/// <summary>
		/// Records a sample (a chunk of the file) at the end of the stream.
		/// </summary>
		public void Add(long offset, int size)
		{
			long start = IsVideo ? Offsets.Count * 10000000L * Scale / Rate : Position * 10000000L / BytesPerSecond;
			Offsets.Add(offset);
			Sizes.Add(size);
			Times.Add(start);
			Position += size;
		}

		public long End(int index)
		{
			return index + 1 < Times.Count ? Times[index + 1] : Duration;
		}

		public long Duration
		{
			get { return IsVideo ? Offsets.Count * 10000000L * Scale / Rate : Position * 10000000L / BytesPerSecond; }
		}
	}

	class Source : Filter
	{
		public const int VFW_E_UNKNOWN_FILE_TYPE = unchecked((int)0x80040240);

		private readonly string file;
		public readonly List<MediaStream> Streams = new List<MediaStream>();

		private Source(string file)
		{
			this.file = file;
		}

		/// <summary>
		/// Opens a file: a missing one fails as with the system's file error, one that is not RIFF AVI
		/// or WAVE as a file of unknown type.
		/// </summary>
		public static int Open(string file, out Source source)
		{
			source = null;
			if (!File.Exists(file))
				return unchecked((int)0x80070002);
			var s = new Source(file);
			using (var r = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				if (r.BaseStream.Length < 12 || FourCC(r) != "RIFF")
					return VFW_E_UNKNOWN_FILE_TYPE;
				long end = Math.Min(r.ReadUInt32() + 8L, r.BaseStream.Length);
				string form = FourCC(r);
				if (form == "AVI ")
					s.ReadList(r, end);
				else if (form == "WAVE")
					s.ReadWave(r, end);
				else
					return VFW_E_UNKNOWN_FILE_TYPE;
			}
			if (s.Streams.Count == 0)
				return VFW_E_UNKNOWN_FILE_TYPE;
			for (int i = 0; i < s.Streams.Count; i++)
				s.Pins.Add(s.Streams[i].Pin = new Pin(s, true, "Stream " + i.ToString("00")) { Type = s.Streams[i].Type });
			source = s;
			return S_OK;
		}

		private static string FourCC(BinaryReader r)
		{
			return Encoding.ASCII.GetString(r.ReadBytes(4));
		}

		/// <summary>
		/// Reads the chunks of a list up to its end: stream headers and formats in 'hdrl', the samples
		/// ('##db', '##dc', '##wb') in 'movi', also inside 'rec ' lists.
		/// </summary>
		private void ReadList(BinaryReader r, long end)
		{
			while (r.BaseStream.Position + 8 <= end)
			{
				string id = FourCC(r);
				long size = r.ReadUInt32();
				long next = r.BaseStream.Position + size + (size & 1);
				if (id == "LIST")
				{
					r.ReadBytes(4);
					ReadList(r, Math.Min(next, end));
				}
				else if (id == "strh")
				{
					string type = FourCC(r);
					r.ReadBytes(16);
					var stream = new MediaStream();
					stream.Scale = r.ReadUInt32();
					stream.Rate = r.ReadUInt32();
					stream.Type = new MediaType { Major = type == "vids" ? MediaType.Video : type == "auds" ? MediaType.Audio : Guid.Empty };
					Streams.Add(stream);
				}
				else if (id == "strf" && Streams.Count > 0)
				{
					SetFormat(Streams[Streams.Count - 1], r.ReadBytes((int)size));
				}
				else if (id.Length == 4 && char.IsDigit(id[0]) && char.IsDigit(id[1]))
				{
					int n = int.Parse(id.Substring(0, 2));
					if (n < Streams.Count && Streams[n].Type.Format != Guid.Empty)
						Streams[n].Add(r.BaseStream.Position, (int)size);
				}
				r.BaseStream.Position = next;
			}
		}

		private void ReadWave(BinaryReader r, long end)
		{
			var stream = new MediaStream { Type = new MediaType { Major = MediaType.Audio } };
			while (r.BaseStream.Position + 8 <= end)
			{
				string id = FourCC(r);
				long size = r.ReadUInt32();
				long next = r.BaseStream.Position + size + (size & 1);
				if (id == "fmt ")
				{
					SetFormat(stream, r.ReadBytes((int)size));
				}
				else if (id == "data" && stream.BlockAlign > 0)
				{
					// The data is handed out in blocks of about a quarter second.
					int block = Math.Max(stream.BlockAlign, stream.BytesPerSecond / 4 / stream.BlockAlign * stream.BlockAlign);
					long start = r.BaseStream.Position, stop = Math.Min(start + size, end);
					for (long p = start; p < stop; p += block)
						stream.Add(p, (int)Math.Min(block, stop - p));
				}
				r.BaseStream.Position = next;
			}
			if (stream.Type.Format != Guid.Empty)
				Streams.Add(stream);
		}

		/// <summary>
		/// The media type of a stream from its format: a BITMAPINFOHEADER (BI_RGB gives the RGB
		/// subtype of its depth, else the FOURCC's) in a VIDEOINFOHEADER, or a WAVEFORMATEX (the
		/// subtype of its format tag).
		/// </summary>
		private static void SetFormat(MediaStream stream, byte[] format)
		{
			MediaType t = stream.Type;
			if (t.Major == MediaType.Video && format.Length >= 40 && stream.Rate > 0)
			{
				byte[] info = new byte[88];
				Array.Copy(format, 0, info, 48, 40);
				BitConverter.GetBytes(10000000L * stream.Scale / stream.Rate).CopyTo(info, 40);
				int compression = BitConverter.ToInt32(format, 16), bits = BitConverter.ToInt16(format, 14);
				t.Sub = compression != 0 ? MediaType.FourCC(compression) : bits == 24 ? MediaType.RGB24 : bits == 32 ? MediaType.RGB32 : MediaType.FourCC(0);
				t.Format = MediaType.VideoInfo;
				t.FormatBlock = info;
			}
			else if (t.Major == MediaType.Audio && format.Length >= 16)
			{
				byte[] wave = new byte[Math.Max(18, format.Length)];
				format.CopyTo(wave, 0);
				stream.BytesPerSecond = BitConverter.ToInt32(format, 8);
				stream.BlockAlign = BitConverter.ToInt16(format, 12);
				t.Sub = MediaType.FourCC(BitConverter.ToUInt16(format, 0));
				t.Format = stream.BytesPerSecond > 0 && stream.BlockAlign > 0 ? MediaType.WaveFormatEx : Guid.Empty;
				t.FormatBlock = wave;
			}
		}

		public MediaStream Video
		{
			get { return Streams.Find(s => s.IsVideo); }
		}

		public long Duration
		{
			get
			{
				long d = 0;
				foreach (MediaStream s in Streams)
					d = Math.Max(d, s.Duration);
				return d;
			}
		}

		/// <summary>
		/// The samples of the connected streams from a position (each stream from the sample that
		/// holds it), in the order of their times.
		/// </summary>
		public IEnumerator<Sample> Samples(long position)
		{
			var next = new int[Streams.Count];
			for (int i = 0; i < Streams.Count; i++)
				while (next[i] < Streams[i].Times.Count && Streams[i].End(next[i]) <= position)
					next[i]++;
			while (true)
			{
				int first = -1;
				for (int i = 0; i < Streams.Count; i++)
					if (Streams[i].Pin.Peer != null && next[i] < Streams[i].Times.Count && (first < 0 || Streams[i].Times[next[i]] < Streams[first].Times[next[first]]))
						first = i;
				if (first < 0)
					yield break;
				MediaStream s = Streams[first];
				int n = next[first]++;
				long offset = s.Offsets[n];
				int size = s.Sizes[n];
				var sample = new Sample(s.Times[n], s.End(n), () => Read(offset, size));
				s.Pin.Deliver(sample);
				yield return sample;
			}
		}

		private byte[] Read(long offset, int size)
		{
			using (var f = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				byte[] data = new byte[size];
				f.Position = offset;
				f.Read(data, 0, size);
				return data;
			}
		}
	}
}
