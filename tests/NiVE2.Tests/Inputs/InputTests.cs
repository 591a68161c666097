using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using Xunit;

namespace NiVE2.Tests.Inputs
{
	/// <summary>
	/// Media files become layers through the plug-in's inputs: StandardMediaInput (images, .nvv, and
	/// AVI/WAV through DirectShow, here its stand-in) and SequentialImageInput.
	/// </summary>
	public class InputTests
	{
		private const string Standard = "NiVE2.PresetPlugin.Input.StandardMediaInput";

		private static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "nive2-inputs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Adds the file as an item through the plug-in and makes it a layer of a new composition.
		/// </summary>
		private static ICompositionProperty Layered(Project project, string file, string plugin = Standard)
		{
			ICompositionProperty comp = CoreTests.NewComposition(project);
			InputChild[] items = project.Input.AddInput(file, Project.InputPlugin[plugin]);
			comp.AddLayer(items[0], items[0].MediaName);
			return comp;
		}

		/// <summary>
		/// A 16x16 PNG of one colour, 24-bit as most stills are (the inputs redraw it as 32-bit ARGB).
		/// </summary>
		private static string Still(string file, Color colour)
		{
			using (var image = new Bitmap(16, 16, PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(image))
					g.Clear(colour);
				image.Save(file, ImageFormat.Png);
			}
			return file;
		}

		private static Color Centre(ICompositionProperty comp, double time)
		{
			return CoreTests.Pixel(comp.RenderingImage(time), 32, 24);
		}

		private static byte[] Concat(params byte[][] parts)
		{
			return parts.SelectMany(p => p).ToArray();
		}

		private static byte[] Ints(params int[] values)
		{
			return values.SelectMany(BitConverter.GetBytes).ToArray();
		}

		private static byte[] Shorts(params short[] values)
		{
			return values.SelectMany(BitConverter.GetBytes).ToArray();
		}

		/// <summary>
		/// A RIFF chunk: its id, its size and its parts (padded to even length).
		/// </summary>
		private static byte[] Chunk(string id, params byte[][] parts)
		{
			byte[] body = Concat(parts);
			return Concat(Encoding.ASCII.GetBytes(id), Ints(body.Length), body, new byte[body.Length & 1]);
		}

		private static byte[] List(string type, params byte[][] chunks)
		{
			return Chunk("LIST", Encoding.ASCII.GetBytes(type), Concat(chunks));
		}

		private static byte[] WaveFormat(short channels, int rate)
		{
			return Concat(Shorts(1, channels), Ints(rate, rate * channels * 2), Shorts((short)(channels * 2), 16));
		}

		/// <summary>
		/// Writes an AVI of 8x8 frames of one colour each (uncompressed 24-bit unless a FOURCC is
		/// given) at 10 fps, with 48 kHz 16-bit stereo PCM audio of one value per frame's time, if given.
		/// </summary>
		private static string WriteAvi(string dir, Color[] frames, short[] audio, string compression = null)
		{
			int codec = compression == null ? 0 : BitConverter.ToInt32(Encoding.ASCII.GetBytes(compression), 0);
			var movi = new List<byte[]>();
			foreach (var (colour, i) in frames.Select((c, i) => (c, i)))
			{
				movi.Add(Chunk("00db", Enumerable.Repeat(new[] { colour.B, colour.G, colour.R }, 64).SelectMany(p => p).ToArray()));
				if (audio != null)
					movi.Add(Chunk("01wb", Enumerable.Repeat(Shorts(audio[i], audio[i]), 4800).SelectMany(p => p).ToArray()));
			}
			byte[] video = List("strl", Chunk("strh", Encoding.ASCII.GetBytes("vids\0\0\0\0"), Ints(0, 0, 0, 1, 10, 0, frames.Length, 0, -1, 0, 0, 0)),
				Chunk("strf", Ints(40, 8, 8), Shorts(1, 24), Ints(codec, 192, 0, 0, 0, 0)));
			byte[] sound = audio == null ? new byte[0] : List("strl", Chunk("strh", Encoding.ASCII.GetBytes("auds\0\0\0\0"), Ints(0, 0, 0, 4, 192000, 0, frames.Length * 4800, 0, -1, 4, 0, 0)),
				Chunk("strf", WaveFormat(2, 48000)));
			string file = Path.Combine(dir, "clip.avi");
			File.WriteAllBytes(file, Chunk("RIFF", Encoding.ASCII.GetBytes("AVI "),
				List("hdrl", Chunk("avih", Ints(100000, 0, 0, 0, frames.Length, 0, 2, 0, 8, 8, 0, 0, 0, 0)), video, sound),
				List("movi", movi.ToArray())));
			return file;
		}

		[Fact]
		public void PngStillIsTheLayersImage()
		{
			InProgram.Run(GetType(), nameof(Png));
		}

		public static void Png()
		{
			string file = Still(Path.Combine(NewFolder(), "still.png"), Color.Red);
			Assert.Equal(Color.Red.ToArgb(), Centre(Layered(new Project(), file), 0.5).ToArgb());
		}

		[Fact]
		public void AnimatedGifPlaysItsFrames()
		{
			InProgram.Run(GetType(), nameof(Gif));
		}

		/// <summary>
		/// A 16x16 GIF of two frames, red then blue: each frame's LZW data sends a clear code before
		/// every two pixels, so that its codes stay 3 bits wide.
		/// </summary>
		public static void Gif()
		{
			Func<int, byte[]> frame = index =>
			{
				int[] codes = Enumerable.Range(0, 128).SelectMany(i => new[] { 4, index, index }).Concat(new[] { 5 }).ToArray();
				byte[] lzw = new byte[(codes.Length * 3 + 7) / 8];
				for (int i = 0; i < codes.Length * 3; i++)
					lzw[i / 8] |= (byte)((codes[i / 3] >> (i % 3) & 1) << (i % 8));
				return Concat(new byte[] { 0x21, 0xf9, 4, 0, 3, 0, 0, 0, 0x2c }, Shorts(0, 0, 16, 16), new byte[] { 0, 2, (byte)lzw.Length }, lzw, new byte[] { 0 });
			};
			byte[] header = Concat(Encoding.ASCII.GetBytes("GIF89a"), Shorts(16, 16), new byte[] { 0xf1, 0, 0, 255, 0, 0, 0, 0, 255, 0, 0, 0, 0, 0, 0 });
			string file = Path.Combine(NewFolder(), "anim.gif");
			File.WriteAllBytes(file, Concat(header, frame(0), frame(1), new byte[] { 0x3b }));
			ICompositionProperty comp = Layered(new Project(), file);
			Assert.Equal(Color.Red.ToArgb(), Centre(comp, 0).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), Centre(comp, 1 / 30.0).ToArgb());
		}

		[Fact]
		public void ImageSequenceShowsItsSecondFrameAtItsTime()
		{
			InProgram.Run(GetType(), nameof(Sequence));
		}

		public static void Sequence()
		{
			string dir = NewFolder();
			Color[] colours = { Color.Red, Color.Lime, Color.Blue };
			for (int i = 0; i < 3; i++)
				Still(Path.Combine(dir, "seq" + (i + 1).ToString("d3") + ".png"), colours[i]);
			ICompositionProperty comp = Layered(new Project(), Path.Combine(dir, "seq001.png"), "NiVE2.PresetPlugin.Input.SequentialImageInput");
			Assert.Equal(Color.Lime.ToArgb(), Centre(comp, 1 / 30.0).ToArgb());
		}

		[Fact]
		public void NvvWrittenByNvvOutputIsReadBack()
		{
			InProgram.Run(GetType(), nameof(Nvv));
		}

		public static void Nvv()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			comp.AddLayer(project.Input.AddInput(new NiVE2.Core.Input.ColorImageInput(Color.Red, new Size(16, 16)))[0], "solid");
			var output = (OutputBase)Activator.CreateInstance(Project.OutputPlugin["NiVE2.PresetPlugin.Output.NVVOutput"]);
			output.Initialize((IComposition)comp);
			output.FileName = Path.Combine(NewFolder(), "out.nvv");
			output.StartTime = 0;
			output.EndTime = 1 / 30.0;
			output.StartRendering();
			Assert.Equal(Color.Red.ToArgb(), Centre(Layered(new Project(), output.FileName), 1 / 30.0).ToArgb());
		}

		[Fact]
		public void UncompressedAviGivesItsFrameAndSamplesAtATime()
		{
			InProgram.Run(GetType(), nameof(Avi));
		}

		public static void Avi()
		{
			ICompositionProperty comp = Layered(new Project(), WriteAvi(NewFolder(), new[] { Color.Red, Color.Lime, Color.Blue }, new short[] { 1000, 2000, 3000 }));
			Assert.Equal(Color.Lime.ToArgb(), Centre(comp, 0.1).ToArgb());
			byte[] pcm = comp.RenderingAudio(0.2, 0.05);
			Assert.Equal(3000, BitConverter.ToInt16(pcm, 0));
			Assert.Equal(3000, BitConverter.ToInt16(pcm, pcm.Length - 2));
		}
	
		[Fact]
		public void WavGivesItsSamplesAtATime()
		{
			InProgram.Run(GetType(), nameof(Wav));
		}

		/// <summary>
		/// 48 kHz 16-bit mono, 1000 for 0.1 s, then 2000: both channels of the layer carry it.
		/// </summary>
		public static void Wav()
		{
			string file = Path.Combine(NewFolder(), "tone.wav");
			byte[] data = Concat(Enumerable.Repeat(Shorts(1000), 4800).Concat(Enumerable.Repeat(Shorts(2000), 4800)).ToArray());
			File.WriteAllBytes(file, Chunk("RIFF", Encoding.ASCII.GetBytes("WAVE"), Chunk("fmt ", WaveFormat(1, 48000)), Chunk("data", data)));
			byte[] pcm = Layered(new Project(), file).RenderingAudio(0.15, 0.01);
			Assert.Equal(2000, BitConverter.ToInt16(pcm, 0));
			Assert.Equal(2000, BitConverter.ToInt16(pcm, 2));
		}

		[Fact]
		public void FileNoDecoderReadsIsRefused()
		{
			InProgram.Run(GetType(), nameof(Undecodable));
		}

		/// <summary>
		/// An AVI whose only stream is Motion JPEG, which no decoder here takes.
		/// </summary>
		public static void Undecodable()
		{
			string file = WriteAvi(NewFolder(), new[] { Color.Red }, null, "MJPG");
			Assert.Null(new Project().Input.AddInput(file, Project.InputPlugin[Standard]));
		}

		[Fact]
		public void MovedMediaIsFoundNextToTheProject()
		{
			InProgram.Run(GetType(), nameof(Moved));
		}

		/// <summary>
		/// The project and its image are saved in one folder, which is then moved: the stored path
		/// is gone, the path relative to the project finds the image.
		/// </summary>
		public static void Moved()
		{
			string dir = NewFolder(), moved = dir + "-moved";
			var project = new Project();
			Layered(project, Still(Path.Combine(dir, "still.png"), Color.Red));
			NiVE2.Data.DataController.SaveData(project.SaveData(dir), Path.Combine(dir, "project.nvp2"));
			Directory.Move(dir, moved);
			var loaded = new Project();
			loaded.LoadData(NiVE2.Data.DataController.LoadData(Path.Combine(moved, "project.nvp2")), moved);
			Assert.Equal(Color.Red.ToArgb(), Centre(loaded.GetComposition()[0], 0.5).ToArgb());
		}
	}
}
