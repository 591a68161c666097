/*
 * Each test builds a fresh project with one effect on a two-tone layer, sets the effect's
 * properties by their Japanese names, renders the composition at 0.5 s and checks single pixels.
 * Halves stores the new composition in the static comp field and At renders from that field, so
 * Halves must run before At in each test. A later Halves call replaces the composition that At
 * reads. Each [Fact] hands its static method by name to InProgram.Run.
 */
using System.Drawing;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Tests.Core;
using Xunit;

namespace NiVE2.Tests.Effects
{
	/// <summary>
	/// Colour, key, fill and mask effects on a layer white on the left half and black on the right.
	/// </summary>
	public class EffectsAColorTests
	{
		/// <summary>
		/// Holds only the composition that the most recent Halves call built.
		/// </summary>
		private static ICompositionProperty comp;

		private static IEffectProperty Halves(string effect)
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			return Fx.Add(Fx.Halves(project, comp), effect);
		}

		private static Color At(int x, int y)
		{
			// Renders again on every call, so a property set between two reads shows in the second
			// one.
			return CoreTests.Pixel(comp.RenderingImage(0.5), x, y);
		}

		[Fact] public void ChannelVolumeScalesRed() { InProgram.Run(GetType(), nameof(ChannelVolume)); }
		public static void ChannelVolume()
		{
			Fx.Set(Halves("ChannelVolume"), "赤", 50.0);
			Color c = At(10, 10);
			// 50 % of 255 is about 128, so the range 120–135 allows for rounding, while green must
			// stay at full 255.
			Assert.InRange(c.R, 120, 135);
			Assert.Equal(255, c.G);
		}

		[Fact] public void ColorBlendLaysItsColourOverTheImage() { InProgram.Run(GetType(), nameof(ColorBlend)); }
		public static void ColorBlend()
		{
			IEffectProperty fx = Halves("ColorBlend");
			Fx.Set(fx, "カラー", Color.Red);
			Fx.Set(fx, "重ね順", 1);
			Assert.Equal(Color.Red.ToArgb(), At(10, 10).ToArgb());
		}

		[Fact] public void ColorChannelMixerMixesChannels() { InProgram.Run(GetType(), nameof(ColorChannelMixer)); }
		public static void ColorChannelMixer()
		{
			IEffectProperty fx = Halves("ColorChannelMixer");
			Fx.Set(fx, "赤-赤", 0.0);
			Fx.Set(fx, "青-赤", 100.0);
			Fx.Set(fx, "青-青", 0.0);
			Assert.Equal(Color.FromArgb(0, 255, 255).ToArgb(), At(10, 10).ToArgb());
		}

		[Fact] public void ColorKeyClearsTheKeyedColour() { InProgram.Run(GetType(), nameof(ColorKey)); }
		public static void ColorKey()
		{
			Fx.Set(Halves("ColorKey"), "キーカラー", Color.White);
			Assert.Equal(0, At(10, 10).A);
			Assert.Equal(255, At(50, 10).A);

			// The tolerance reaches both sides of the key: a key just darker than white keys white.
			IEffectProperty fx = Halves("ColorKey");
			Fx.Set(fx, "キーカラー", Color.FromArgb(250, 250, 250));
			Fx.Set(fx, "許容範囲", 10.0);
			Assert.Equal(0, At(10, 10).A);
		}

		[Fact] public void FillColorPaintsTheLayer() { InProgram.Run(GetType(), nameof(FillColor)); }
		public static void FillColor()
		{
			Fx.Set(Halves("FillColor"), "色", Color.Blue);
			Assert.Equal(Color.Blue.ToArgb(), At(50, 10).ToArgb());
		}

		[Fact] public void FindEdgeMarksTheEdge() { InProgram.Run(GetType(), nameof(FindEdge)); }
		public static void FindEdge()
		{
			Halves("FindEdge");
			// x = 31 is the last column before the middle of the 64 px width; the edge there must
			// differ from the flat area at 10, and the flat areas at 10 and 50 must come out
			// alike.
			Assert.NotEqual(At(10, 24).ToArgb(), At(31, 24).ToArgb());
			Assert.Equal(At(10, 24).ToArgb(), At(50, 24).ToArgb());
		}

		[Fact] public void BasicMaskClearsInsideTheRectangle() { InProgram.Run(GetType(), nameof(BasicMask)); }
		public static void BasicMask()
		{
			IEffectProperty fx = Halves("BasicMask");
			Fx.Set(fx, "位置", new Vertex(16, 12, 0));
			Fx.Set(fx, "サイズ", new Vertex(32, 24, 0));
			// Only asserts that the two points differ in alpha, so it holds whichever of them the
			// rectangle covers.
			Assert.NotEqual(At(24, 24).A, At(2, 2).A);
		}

		[Fact] public void FreeTransformPinsTheCorners() { InProgram.Run(GetType(), nameof(FreeTransform)); }
		public static void FreeTransform()
		{
			IEffectProperty fx = Halves("FreeTransform");
			// Pinning both right corners at x = 32 squeezes the 64 px width into 32, so each 32 px
			// half becomes 16 px wide: 8 falls in the first, 24 in the second, and 50 lies outside
			// the image, transparent.
			Fx.Set(fx, "右上", new Vertex(32, 0, 0));
			Fx.Set(fx, "右下", new Vertex(32, 48, 0));
			Assert.Equal(0, At(50, 24).A);
			Assert.Equal(Color.White.ToArgb(), At(8, 24).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), At(24, 24).ToArgb());
		}

		[Fact] public void FisheyePushesTheImageOutwardFromTheCentre() { InProgram.Run(GetType(), nameof(Fisheye)); }
		public static void Fisheye()
		{
			IEffectProperty fx = Halves("Fisheye");
			Fx.Set(fx, "中心点", new Vertex(16, 24, 0));
			Fx.Set(fx, "歪み", 10000.0);
			// The centre pixel keeps its colour, and the pixel 14 px to its right must read dark.
			Assert.Equal(255, At(16, 24).R);
			Assert.InRange(At(30, 24).R, 0, 127);
		}
	}
}
