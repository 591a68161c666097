/*
 * Reads a video file laid out as a header, a bitmap header, a table of per-frame byte sizes, the
 * encoded frame images and an optional trailing block of raw audio. LoadFile checks this layout
 * and records where the index, the frame data and the audio begin; GetFrame and GetAudio rely on
 * those positions and streams. GetFrame sums the sizes of earlier frames to find a frame and lets
 * System.Drawing decode it through BitmapStream, a window over the same FileStream. Both readers
 * move that shared stream, so their reads run under the sync lock.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;

namespace NiVE2.PresetPlugin.Utils
{
	using Drawing;
	using NiVE2.Utils;
	using NiVE2.Utils.Cache;

	class NVVReader : IDisposable
	{
		private int length;
		private int audiolength;

		private long indexpos;
		private long datapos;
		private long audiopoint;

		private double rate;

		private bool audio;
		private bool loaded;

		private FileStream fs;
		private BinaryReader br;

		private BitmapStream bs;

		private object sync;

		private Size s = new Size();

		public NVVReader()
		{
			sync = new object();
		}

		public double Length
		{
			// Duration in seconds: 300 frames at 30 fps gives 10.
			get { return length / rate; }
		}

		public bool Loaded
		{
			get { return loaded; }
		}

		public bool HaveAudio
		{
			get { return audio; }
		}

		public Size Size
		{
			get { return s; }
		}

		public bool LoadFile(string file)
		{
			try { fs = new FileStream(file, FileMode.Open, FileAccess.Read); }
			catch { return false; }

			br = new BinaryReader(fs);
			// After the first two bytes come an int16 audio flag (1 means audio is present), an
			// int32 frame count, then the int32 numerator and denominator of the frame rate.
			fs.Seek(2, SeekOrigin.Begin);
			audio = br.ReadInt16() == 1;
			length = br.ReadInt32();
			int fr = br.ReadInt32(), sc = br.ReadInt32();
			if (length < 0 || fr <= 0 || sc <= 0)
			{
				fs.Dispose();
				return false;
			}
			rate = (double)fr / sc;
			// The bitmap header is copied from raw bytes into a BITMAPINFOHEADER through a pinned
			// buffer. Only its width and height are used.
			byte[] head = new byte[Marshal.SizeOf(typeof(BITMAPINFOHEADER))];
			br.Read(head, 0, head.Length);
			GCHandle handle = GCHandle.Alloc(head, GCHandleType.Pinned);
			BITMAPINFOHEADER bh = (BITMAPINFOHEADER)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(BITMAPINFOHEADER));
			handle.Free();
			if (bh.biWidth <= 0 || bh.biHeight <= 0)
			{
				fs.Dispose();
				return false;
			}
			s = new Size(bh.biWidth, bh.biHeight);

			long indexsize = br.ReadInt64();
			indexpos = fs.Position;
			// The index must hold at least one int32 per frame and still leave room for the int64
			// data-size field that follows it.
			if (indexsize < (long)length * sizeof(int) || indexsize > fs.Length - indexpos - Marshal.SizeOf(typeof(long)))
			{
				fs.Dispose();
				return false;
			}
			datapos = fs.Position + indexsize + Marshal.SizeOf(typeof(long));

			if (audio)
			{
				// Audio layout: the int64 frame-data size, the frame data, an int16 count of bytes
				// to skip, then audio running to the end of the file.
				fs.Seek(datapos - Marshal.SizeOf(typeof(long)), SeekOrigin.Begin);
				long datasize = br.ReadInt64();
				if (datasize < 0 || datasize > fs.Length - fs.Position - sizeof(short))
				{
					fs.Dispose();
					return false;
				}
				audiopoint = fs.Position + datasize;
				fs.Seek(audiopoint, SeekOrigin.Begin);
				short skip = br.ReadInt16();
				if (skip < 0 || skip > fs.Length - fs.Position)
				{
					fs.Dispose();
					return false;
				}
				fs.Seek(skip, SeekOrigin.Current);
				audiopoint = fs.Position;
				audiolength = (int)(fs.Length - audiopoint);
			}

			bs = new BitmapStream(fs);

			loaded = true;
			return true;
		}

		public MediaInfo GetMediaInfo()
		{
			return new MediaInfo(length / rate, rate, true, audio, false, s);
		}

		public NBitmap GetFrame(double time)
		{
			// The frame number is time * rate rounded to even, so 1.0 s at 30 fps gives frame 30.
			// A frame at or past length yields a blank bitmap of the video size.
			int f = (time * rate).RoundToEvenInt32();
			long point = 0;
			int siz = 0;
			NBitmap img = null;
			if (length > f)
			{
				lock (sync)
				{
					fs.Seek(indexpos, SeekOrigin.Begin);
					// The index holds sizes, not offsets, so this frame's offset is the sum of all
					// earlier sizes read in order. The next int32 is this frame's own size.
					for (int i = 0; i < f; ++i)
						point += br.ReadInt32();
					siz = br.ReadInt32();
					bs.Load(datapos + point, siz);
					// Reserves width * height * 8 bytes of temporary cache while the frame is
					// decoded.
					LockTemporalCache l = new LockTemporalCache((long)s.Width * s.Height * 8);
					l.Lock();
					using (Bitmap b = new Bitmap(bs))
					{
						img = new NBitmap(b);
						CacheManager.Manager.AddWeakCache(img, img.DataSize);
					}
					l.Unlock();
				}
			}
			else
			{
				CacheManager.Manager.DemandTemporalMemory((long)s.Width * s.Height * 4);
				img = new NBitmap(s.Width, s.Height);
				CacheManager.Manager.AddWeakCache(img, img.DataSize);
			}
			return img;
		}

		public byte[] GetAudio(double time, int length)
		{
			WAVEFORMATEX fmt = ReferenceData.WaveFormat;
			// length arrives in sample blocks and is turned into bytes with nBlockAlign. All
			// positions come from ReferenceData.WaveFormat, not from values read from the file.
			length *= fmt.nBlockAlign;
			CacheManager.Manager.DemandTemporalMemory((long)(length * fmt.nBlockAlign));
			byte[] data = new byte[length];
			CacheManager.Manager.AddWeakCache(data, data.Length);
			// Byte offset of the first sample: 0.5 s at 48000 Hz with 4-byte blocks gives 24000 *
			// 4 = 96000. A request running past the end of the audio is shortened, and the rest of
			// the returned buffer stays zero.
			int point = ((int)Math.Round(time * fmt.nSamplesPerSec, MidpointRounding.AwayFromZero)) * fmt.nBlockAlign;
			if (length > audiolength - point)
				length = audiolength - point;
			if (length > 0)
			{
				lock (sync)
				{
					fs.Position = audiopoint + point;
					fs.Read(data, 0, length);
				}
			}
			return data;
		}

		public void Dispose()
		{
			if (fs != null) fs.Dispose();
			if (bs != null) bs.Dispose();
		}
	}

	/// <summary>
	/// Read-only view of the byte range [basePos, basePos + l) of another stream, so a decoder
	/// reading it sees a single frame as a whole stream. Load sets the range and moves the
	/// underlying stream to its start before each decode.
	/// </summary>
	class BitmapStream : Stream
	{
		private Stream s;
		private long basePos;
		private long l;

		public BitmapStream(Stream stream)
		{
			s = stream;
		}

		public override bool CanRead
		{
			get { return s.CanRead; }
		}

		public override bool CanSeek
		{
			get { return s.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { return l; }
		}

		public override long Position
		{
			get { return s.Position - basePos; }
			set
			{
				// Positions are clamped to the range: anything below 0 goes to its start, and
				// anything at or past l goes to its last byte.
				if (value < 0) s.Position = basePos;
				else if (value >= l) s.Position = basePos + l - 1;
				else s.Position = basePos + value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Reads stop at the end of the range, and count is cut to the bytes left in it.
			if (s.Position - basePos >= l) return 0;
			return s.Read(buffer, offset, (int)Math.Min(l - (s.Position - basePos), (long)count));
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					if (basePos + offset >= basePos + l) s.Seek(basePos + l - 1, SeekOrigin.Begin);
					else s.Seek(basePos + offset, SeekOrigin.Begin);
					break;
				case SeekOrigin.Current:
					if (s.Position + offset >= basePos + l) s.Seek(basePos + l - s.Position - 1, SeekOrigin.Current);
					else s.Seek(offset, SeekOrigin.Current);
					break;
				case SeekOrigin.End:
					// Offsets from End count back from the last byte of the range, so an offset of
					// 0 lands on that byte.
					if (offset >= l) s.Seek(basePos, SeekOrigin.Begin);
					else s.Seek(basePos + l - 1 - offset, SeekOrigin.Begin);
					break;
			}
			return s.Position - basePos;
		}

		public override void SetLength(long value)
		{
			if (value < 0) l = 0;
			else if (value >= s.Length) l = s.Length;
			else l = value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public void Load(long basePosition, long length)
		{
			basePos = basePosition;
			l = length;
			s.Position = basePosition;
		}

		public void Reset()
		{
			s.Position = basePos;
		}
	}
}
