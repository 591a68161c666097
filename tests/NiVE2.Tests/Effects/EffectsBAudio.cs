using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using NiVE2.Core;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Effects
{
	/// <summary>The audio effect Volume on a layer read from an NVV file with sound.</summary>
	public class EffectsBAudio
	{
		[Fact] public void VolumeScalesEachChannel() { InProgram.Run(GetType(), nameof(Volume)); }

		/// <summary>
		/// Writes a 1-second NVV file (30 frames of a 4x4 PNG, 48 kHz 16-bit stereo PCM in which every
		/// left sample is left and every right sample is right), in the layout NVVReader reads.
		/// </summary>
		internal static string WriteNvv(short left, short right)
		{
			byte[] png;
			using (var bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Png);
				png = stream.ToArray();
			}
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nvv");
			using (var w = new BinaryWriter(File.Create(file)))
			{
				w.Write((short)1); w.Write((short)1); w.Write(30); w.Write(30); w.Write(1);
				w.Write(40); w.Write(4); w.Write(4); w.Write((short)1); w.Write((short)32);
				w.Write(new byte[24]);
				w.Write(30L * 4);
				for (int i = 0; i < 30; i++) w.Write(png.Length);
				w.Write(30L * png.Length);
				for (int i = 0; i < 30; i++) w.Write(png);
				w.Write((short)0);
				for (int i = 0; i < 48000; i++) { w.Write(left); w.Write(right); }
			}
			return file;
		}

		public static void Volume()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			InputChild[] media = project.Input.AddInput(WriteNvv(1000, 1000), Project.InputPlugin["NiVE2.PresetPlugin.Input.StandardMediaInput"]);
			IPropertyManager[] m = Add(comp.AddLayer(media[0], "sound"), "Volume").GetPropertyManager();
			Set(m, "右", 50.0);
			Set(m, "左", 200.0);
			byte[] pcm = comp.RenderingAudio(0.25, 0.5);
			Assert.Equal(2000, BitConverter.ToInt16(pcm, 400));
			Assert.Equal(500, BitConverter.ToInt16(pcm, 402));
			File.Delete(media[0].FileName);
		}
	}
}
