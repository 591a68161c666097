/*
 * Exports compositions through output plug-ins looked up by key, then reads the results back
 * through the media input plug-in or by walking the written bytes. Export drives one plug-in: it
 * wires progress and completion, marks the composition as rendering, runs the export and returns
 * the completion arguments. Source compositions are built from a hand-written .nvv, so their frame
 * and audio contents are known exactly. Chunks flattens an AVI into a list that the AVI checks
 * index by position. Each fact reruns its static body in its own process through InProgram.Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Tests.Core;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.Outputs
{
	/// <summary>
	/// Exports through the output plug-ins as the program drives them, each in a process of its own.
	/// </summary>
	public class OutputTests
	{
		/// <summary>
		/// Keys into Project.OutputPlugin; Media is instead a key into Project.InputPlugin, used to
		/// read sources and exports back.
		/// </summary>
		private const string Nvv = "NiVE2.PresetPlugin.Output.NVVOutput";
		private const string Sequence = "NiVE2.PresetPlugin.Output.SequentialImageOutput";
		private const string Avi = "NiVE2.PresetPlugin.Output.VfwOutput";
		private const string Media = "NiVE2.PresetPlugin.Input.StandardMediaInput";

		/// <summary>Exports 0 to end seconds of comp as the program does; progress may ask to abort.</summary>
		private static RenderingCompleteEventArgs Export(ICompositionProperty comp, string key, string file, double end, System.Func<double, bool> abort = null)
		{
			// Each export creates a fresh plug-in instance from the registered type and disposes
			// it once StartRendering returns.
			var output = (OutputBase)Activator.CreateInstance(Project.OutputPlugin[key]);
			output.Initialize((IComposition)comp);
			output.FileName = file;
			output.StartTime = 0;
			output.EndTime = end;
			RenderingCompleteEventArgs complete = null;
			// This runs on every progress event and gets the progress time; with no abort
			// function, Abort is always set false.
			output.RenderingProgress += (s, e) => e.Abort = abort != null && abort(e.Time);
			// complete is returned right after StartRendering, so it is null unless
			// RenderingComplete has been raised by then.
			output.RenderingComplete += (s, e) => complete = e;
			comp.State = CompositionState.Rendering;
			output.StartRendering();
			output.Dispose();
			return complete;
		}

		private static string Folder(string name)
		{
			// The folder name is fixed per test, so anything left by an earlier run is deleted
			// first; SequenceBody lists the folder and must see only this export's files.
			string dir = Path.Combine(Path.GetTempPath(), "nive2-" + name);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>A composition with a red 16x16 solid in its centre.</summary>
		private static ICompositionProperty RedComposition(Project project, double frameRate = 30)
		{
			ICompositionProperty comp = CoreTests.NewComposition(project, frameRate);
			comp.AddLayer(project.Input.AddInput(new ColorImageInput(Color.Red, new Size(16, 16)))[0], "solid");
			return comp;
		}

		/// <summary>One second of 16-bit samples 0, 7, 14... in the program's wave format.</summary>
		private static byte[] Tone()
		{
			// The buffer holds one second of audio: the sample count times the bytes per block.
			var pcm = new byte[ReferenceData.GetSampleSize(1) * ReferenceData.WaveFormat.nBlockAlign];
			for (int i = 0; i < pcm.Length / 2; i++)
				BitConverter.GetBytes((short)(i * 7)).CopyTo(pcm, i * 2);
			return pcm;
		}

		/// <summary>
		/// Writes a source .nvv of one 16x16 frame at 1 fps, with audio when pcm is given, as section H
		/// of the jobs lays it out, and adds it to a composition.
		/// </summary>
		private static ICompositionProperty SourceComposition(Project project, string file, byte[] frame, byte[] pcm)
		{
			using (var w = new BinaryWriter(File.Create(file)))
			{
				w.Write((short)1);
				// The second short is 1 exactly when pcm is given; the audio follows the frame
				// after a zero short.
				w.Write((short)(pcm != null ? 1 : 0));
				foreach (int v in new[] { 1, 1, 1, 40, 16, 16, 1 | 32 << 16, 0, 16 * 16 * 4, 0, 0, 0, 0 })
					w.Write(v);
				w.Write(4L);
				// The frame's length is written twice, first as an int and then as a long, before
				// its bytes.
				w.Write(frame.Length);
				w.Write((long)frame.Length);
				w.Write(frame);
				if (pcm != null)
				{
					w.Write((short)0);
					w.Write(pcm);
				}
			}
			ICompositionProperty comp = CoreTests.NewComposition(project);
			// The written file is read back through the media input, and its first item becomes
			// the composition's only layer.
			comp.AddLayer(project.Input.AddInput(file, Project.InputPlugin[Media])[0], "source");
			return comp;
		}

		private static byte[] Png(Color color)
		{
			using (var image = new Bitmap(16, 16))
			using (var stream = new MemoryStream())
			{
				using (Graphics g = Graphics.FromImage(image))
					g.Clear(color);
				image.Save(stream, ImageFormat.Png);
				return stream.ToArray();
			}
		}

		/// <summary>The chunks of a RIFF file in order: id (a list's type for RIFF and LIST, whose chunks follow it), data offset, size.</summary>
		private static List<Tuple<string, int, int>> Chunks(byte[] d, int start, int end, List<Tuple<string, int, int>> list)
		{
			// Each step skips the 8-byte header plus the size rounded up to even, so a chunk of
			// size 5 at i moves on to i+14.
			for (int i = start; i + 8 <= end; i += 8 + (BitConverter.ToInt32(d, i + 4) + 1) / 2 * 2)
			{
				string id = Encoding.ASCII.GetString(d, i, 4);
				int size = BitConverter.ToInt32(d, i + 4);
				bool isList = id == "RIFF" || id == "LIST";
				// For RIFF and LIST the recorded offset still points at the 4-byte type, so
				// recursion starts 4 bytes later at i+12 and ends at the list's end, i+8+size.
				list.Add(Tuple.Create(isList ? Encoding.ASCII.GetString(d, i + 8, 4) : id, i + 8, size));
				if (isList)
					Chunks(d, i + 12, i + 8 + size, list);
			}
			return list;
		}

		[Fact]
		public void NvvCarriesFramesAndAudio()
		{
			InProgram.Run(GetType(), nameof(NvvBody));
		}

		public static void NvvBody()
		{
			string dir = Folder("nvv");
			var project = new Project();
			byte[] tone = Tone();
			ICompositionProperty comp = SourceComposition(project, Path.Combine(dir, "source.nvv"), Png(Color.Blue), tone);
			string file = Path.Combine(dir, "out.nvv");
			RenderingCompleteEventArgs complete = Export(comp, Nvv, file, 0.5);
			Assert.False(complete.Abort || complete.Error);

			InputChild read = project.Input.AddInput(file, Project.InputPlugin[Media])[0];
			// 0 to 0.5 s at 30 fps, both ends included.
			Assert.Equal(16, (int)Math.Round(read.Length * 30));
			NBitmap frame = read.GetImage(0.2, (IComposition)comp, null);
			// The frame read back takes the composition's 64x48 size, not the source's 16x16.
			Assert.Equal(new Size(64, 48), frame.Size);
			Assert.Equal(Color.Blue.ToArgb(), CoreTests.Pixel(frame, 32, 24).ToArgb());
			byte[] samples = read.GetAudio(0.25, 100, (IComposition)comp);
			// 0.25 s begins 12000 blocks of 4 bytes into the tone, which is 48000 blocks a second;
			// the 400 bytes compared are the 100 blocks asked for.
			Assert.Equal(new ArraySegment<byte>(tone, 12000 * 4, 400), new ArraySegment<byte>(samples));
		}

		[Fact]
		public void ImageSequenceWritesOneNumberedImagePerFrame()
		{
			InProgram.Run(GetType(), nameof(SequenceBody));
		}

		public static void SequenceBody()
		{
			string dir = Folder("sequence");
			// An end of 0.1 s at 30 fps gives frames 0 to 3 inclusive, so four files are expected,
			// numbered from 0 with no padding after the given name's stem.
			RenderingCompleteEventArgs complete = Export(RedComposition(new Project()), Sequence, Path.Combine(dir, "seq.png"), 0.1);
			Assert.False(complete.Abort || complete.Error);
			string[] files = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
			// The list is sorted because Directory.GetFiles does not guarantee any order.
			Array.Sort(files);
			Assert.Equal(new[] { "seq0.png", "seq1.png", "seq2.png", "seq3.png" }, files);
			using (var image = new Bitmap(Path.Combine(dir, "seq2.png")))
				Assert.Equal(Color.Red.ToArgb(), image.GetPixel(32, 24).ToArgb());
		}

		[Fact]
		public void AviHasItsHeadersFramesAndIndex()
		{
			InProgram.Run(GetType(), nameof(AviBody));
		}

		public static void AviBody()
		{
			string dir = Folder("avi");
			var project = new Project();
			byte[] tone = Tone();
			ICompositionProperty comp = SourceComposition(project, Path.Combine(dir, "source.nvv"), Png(Color.Blue), tone);
			string file = Path.Combine(dir, "out.avi");
			RenderingCompleteEventArgs complete = Export(comp, Avi, file, 0.1);
			Assert.False(complete.Abort || complete.Error);
			// The export must not leave its temporary file beside the output.
			Assert.False(File.Exists(file + "-temp.avi"));

			byte[] d = File.ReadAllBytes(file);
			var chunks = Chunks(d, 0, d.Length, new List<Tuple<string, int, int>>());
			// Indices into this list are used below: 2 is avih, 4 and 7 are the video and audio
			// strh, 5 the video strf, 9 movi, 10 to 13 the four frames, 14 the single audio chunk
			// and 15 idx1.
			Assert.Equal(new[] { "AVI ", "hdrl", "avih", "strl", "strh", "strf", "strl", "strh", "strf", "movi", "00db", "00db", "00db", "00db", "01wb", "idx1" },
				chunks.ConvertAll(c => c.Item1));
			// The RIFF size excludes its own 8-byte header, so adding 8 must give the file length.
			Assert.Equal(d.Length, chunks[0].Item3 + 8);
			// avih: 4 frames, 2 streams, 64x48; strh of the video: 30/1 fps, 4 frames; strf: 24-bit.
			int avih = chunks[2].Item2, video = chunks[4].Item2, audio = chunks[7].Item2;
			// Offsets 16, 24, 32 and 36 of the main AVI header hold the total frame count, the
			// stream count, the width and the height.
			Assert.Equal(new[] { 4, 2, 64, 48 }, new[] { BitConverter.ToInt32(d, avih + 16), BitConverter.ToInt32(d, avih + 24), BitConverter.ToInt32(d, avih + 32), BitConverter.ToInt32(d, avih + 36) });
			Assert.Equal("vids", Encoding.ASCII.GetString(d, video, 4));
			// Offsets 20, 24 and 32 of the stream header hold scale, rate and length, so rate over
			// scale gives 30/1.
			Assert.Equal(new[] { 1, 30, 4 }, new[] { BitConverter.ToInt32(d, video + 20), BitConverter.ToInt32(d, video + 24), BitConverter.ToInt32(d, video + 32) });
			// Offset 14 of the bitmap info header holds the bit count.
			Assert.Equal(24, BitConverter.ToInt16(d, chunks[5].Item2 + 14));
			Assert.Equal("auds", Encoding.ASCII.GetString(d, audio, 4));
			// The audio runs to the end of the last frame, 4/30 s.
			Assert.Equal(ReferenceData.GetSampleSize(4 / 30.0) * 4, chunks[14].Item3);
			// The audio must start at the tone's first byte, that is at time 0.
			Assert.Equal(new ArraySegment<byte>(tone, 0, 400), new ArraySegment<byte>(d, chunks[14].Item2, 400));

			// A frame is a bottom-up 24-bit DIB: (32, 24) from the top is row 23 from the bottom; blue, premultiplied, opaque so 255.
			int pixel = chunks[12].Item2 + (23 * 64 + 32) * 3;
			// 64 columns at 3 bytes each is already a multiple of 4, so rows carry no padding and
			// a frame is 9216 bytes.
			Assert.Equal(64 * 48 * 3, chunks[12].Item3);
			// The bytes of a pixel run blue, green, red.
			Assert.Equal(new byte[] { 255, 0, 0 }, new[] { d[pixel], d[pixel + 1], d[pixel + 2] });
			// idx1: an entry a chunk, each offset from the movi list's type.
			int idx1 = chunks[15].Item2, movi = chunks[9].Item2;
			// There must be 5 entries of 16 bytes, one for each chunk in movi: the four frames and
			// the audio.
			Assert.Equal(5 * 16, chunks[15].Item3);
			// Entry 2 is the third frame, chunks[12]; the field 8 bytes into the entry is its
			// offset, which locates the chunk's header 8 bytes before its data.
			Assert.Equal(chunks[12].Item2 - 8, movi + BitConverter.ToInt32(d, idx1 + 2 * 16 + 8));

			// At an odd width each row is padded to a multiple of 4 bytes, so the frame reads back unsheared.
			CompositionSetting setting = comp.Setting;
			// At width 61 a row is 183 bytes, which pads to 184.
			setting.Size = new Size(61, 48);
			comp.Setting = setting;
			// An end of 0 exports a single frame; (30,24) lies near the middle of the 61-wide
			// frame.
			Export(comp, Avi, Path.Combine(dir, "odd.avi"), 0);
			NBitmap odd = project.Input.AddInput(Path.Combine(dir, "odd.avi"), Project.InputPlugin[Media])[0].GetImage(0, (IComposition)comp, null);
			Assert.Equal(Color.Blue.ToArgb(), CoreTests.Pixel(odd, 30, 24).ToArgb());
		}

		[Fact]
		public void NtscFrameRateIsKeptInTheHeaders()
		{
			InProgram.Run(GetType(), nameof(NtscBody));
		}

		public static void NtscBody()
		{
			string dir = Folder("ntsc");
			// 30000/1001 is about 29.97 fps, which no whole-number rate holds, so each header must
			// store it as a fraction.
			ICompositionProperty comp = RedComposition(new Project(), 30000 / 1001.0);
			Export(comp, Nvv, Path.Combine(dir, "out.nvv"), 0);
			Export(comp, Avi, Path.Combine(dir, "out.avi"), 0);
			byte[] nvv = File.ReadAllBytes(Path.Combine(dir, "out.nvv"));
			byte[] avi = File.ReadAllBytes(Path.Combine(dir, "out.avi"));
			int strh = Chunks(avi, 0, avi.Length, new List<Tuple<string, int, int>>()).Find(c => c.Item1 == "strh").Item2;
			// The .nvv rate is read as the ratio of the ints at offsets 8 and 12, and the AVI rate
			// as strh rate over scale; each is compared to 6 decimal places.
			Assert.Equal(30000 / 1001.0, (double)BitConverter.ToInt32(nvv, 8) / BitConverter.ToInt32(nvv, 12), 6);
			Assert.Equal(30000 / 1001.0, (double)BitConverter.ToInt32(avi, strh + 24) / BitConverter.ToInt32(avi, strh + 20), 6);
		}

		[Fact]
		public void AbortFromProgressStopsTheExport()
		{
			InProgram.Run(GetType(), nameof(AbortBody));
		}

		public static void AbortBody()
		{
			string dir = Folder("abort");
			var project = new Project();
			int calls = 0;
			// The abort function returns true on its second call, so the export is asked to stop
			// at the second progress event.
			RenderingCompleteEventArgs complete = Export(RedComposition(project), Nvv, Path.Combine(dir, "out.nvv"), 1, t => ++calls == 2);
			Assert.True(complete.Abort);
			Assert.False(complete.Error);
			Assert.Equal(2, calls);
			InputChild read = project.Input.AddInput(Path.Combine(dir, "out.nvv"), Project.InputPlugin[Media])[0];
			// The output still holds two frames, one for each progress call made.
			Assert.Equal(2, (int)Math.Round(read.Length * 30));
		}

		[Fact]
		public void OutputErrorIsLogged()
		{
			InProgram.Run(GetType(), nameof(ErrorBody));
		}

		public static void ErrorBody()
		{
			string dir = Folder("error");
			string log = Path.Combine(ReferenceData.SettingPath, "errorlog.xml");
			// The log is removed first, so the single Error node counted comes from this export.
			File.Delete(log);
			// The source's frame is no image, so rendering it fails.
			ICompositionProperty comp = SourceComposition(new Project(), Path.Combine(dir, "source.nvv"), new byte[] { 1, 2, 3 }, null);
			RenderingCompleteEventArgs complete = Export(comp, Nvv, Path.Combine(dir, "out.nvv"), 0.1);
			// A failed export must report both Abort and Error.
			Assert.True(complete.Abort && complete.Error);
			var doc = new XmlDocument();
			doc.Load(log);
			Assert.Equal(1, doc.SelectNodes("/ErrorLog/Error").Count);
		}
	}
}
