/*
 * Applies blurs and distortions to a halves layer or a solid, renders through Core and checks a
 * few pixels; each fact reruns its static method in its own process through InProgram.Run. Grey
 * accepts any red value strictly between 10 and 245, that is a mix of the two levels. Level
 * accepts only a value within 2 of the wanted level, and only at full opacity.
 */
using System.Drawing;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Effects
{
	/// <summary>Blurs and distortions G-Z on the black and white halves or a solid, rendered through Core.</summary>
	public class EffectsBShape
	{
		[Fact] public void GaussianBlurSoftensAnEdge() { InProgram.Run(GetType(), nameof(GaussianBlur)); }
		[Fact] public void NormalBlurSoftensAnEdgeInItsDirection() { InProgram.Run(GetType(), nameof(NormalBlur)); }
		[Fact] public void RadialBlurSpinsAroundTheCentre() { InProgram.Run(GetType(), nameof(RadialBlur)); }
		[Fact] public void LensBlurBlursWhereTheDepthMapIsOutOfFocus() { InProgram.Run(GetType(), nameof(LensBlur)); }
		[Fact] public void MosaicMakesEqualBlocks() { InProgram.Run(GetType(), nameof(Mosaic)); }
		[Fact] public void PolarWrapsTheImageAroundTheCentre() { InProgram.Run(GetType(), nameof(Polar)); }
		[Fact] public void TransformMovesTheImage() { InProgram.Run(GetType(), nameof(Transform)); }

		private static void Grey(NBitmap frame, int x, int y)
		{
			Color c = CoreTests.Pixel(frame, x, y);
			Assert.True(c.R > 10 && c.R < 245, "(" + x + "," + y + ") " + c + Dump(frame));
		}

		private static void Level(int level, NBitmap frame, int x, int y)
		{
			Color c = CoreTests.Pixel(frame, x, y);
			Assert.True(System.Math.Abs(c.R - level) <= 2 && c.A == 255, "(" + x + "," + y + ") " + c + Dump(frame));
		}

		public static void GaussianBlur()
		{
			// Range 4 must grey both columns beside the edge between 31 and 32, while columns 20
			// and 44, twelve away, keep pure black and white.
			NBitmap frame = RenderHalves("GaussianBlur", m => Set(m, "範囲", 4.0));
			Grey(frame, 31, 24);
			Grey(frame, 32, 24);
			Level(0, frame, 20, 24);
			Level(255, frame, 44, 24);
		}

		public static void NormalBlur()
		{
			NBitmap frame = RenderHalves("NormalBlur", m => Set(m, "範囲", 4.0));
			Grey(frame, 31, 24);
			// The second render sets the direction to 2, and the columns either side of the edge
			// then keep their levels, so no mixing happens across the vertical edge.
			frame = RenderHalves("NormalBlur", m => { Set(m, "範囲", 4.0); Set(m, "ブラーの方向", 2); });
			Level(0, frame, 31, 24);
			Level(255, frame, 32, 24);
		}

		public static void RadialBlur()
		{
			// Points on the edge near the top and bottom rows must turn grey, while (2,24), far
			// left on the centre row, stays black.
			NBitmap frame = RenderHalves("RadialBlur", m => { Set(m, "範囲", 30.0); Set(m, "種類", 1); });
			Grey(frame, 31, 4);
			Grey(frame, 32, 44);
			Level(0, frame, 2, 24);
		}

		public static void LensBlur()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty depth = Solid(project, comp, Color.White, 64, 24);
			depth.EnableVideo = false;
			IPropertyManager[] m = Add(Halves(project, comp), "LensBlur").GetPropertyManager();
			Set(m, "深度マップレイヤー", depth.ItemCode);
			Set(m, "レイヤーサイズが異なる場合", 1);
			NBitmap frame = comp.RenderingImage(0.5);
			// On row 24, two columns left of the edge, the pixel must take in more than half
			// white, yet at row 2 both sides of the edge stay pure.
			Assert.True(CoreTests.Pixel(frame, 30, 24).R > 128, Dump(frame));
			Level(0, frame, 30, 2);
			Level(0, frame, 20, 24);
			Level(255, frame, 32, 2);
		}

		public static void Mosaic()
		{
			// Three blocks across 64 columns are about 21.3 wide, covering columns 0-21, 22-42 and
			// 43-63. Column 20 is in the all-black block and 43 in the all-white block. The middle
			// block straddles the edge at 32, so (22,0) and (41,47) share one grey; with one
			// vertical block the top and bottom rows match.
			NBitmap frame = RenderHalves("Mosaic", m => { Set(m, "水平ブロック", 3.0); Set(m, "垂直ブロック", 1.0); });
			Level(0, frame, 20, 24);
			Grey(frame, 22, 0);
			Assert.Equal(CoreTests.Pixel(frame, 22, 0), CoreTests.Pixel(frame, 41, 47));
			Level(255, frame, 43, 24);
		}

		public static void Polar()
		{
			NBitmap frame = RenderHalves("Polar", m => { Set(m, "変換完了", 100.0); Set(m, "変換の種類", 1); });
			Level(0, frame, 44, 24);
			Assert.True(CoreTests.Pixel(frame, 20, 24).R > 200, Dump(frame));
			Assert.Equal(0, CoreTests.Pixel(frame, 2, 2).A);
		}

		public static void Transform()
		{
			// Position (16,24) lies 16 columns left of the frame centre (32,24); red must remain
			// at x=10 and nothing at x=60.
			NBitmap frame = Render(Color.Red, 64, 48, "Transform", m => Set(m, "位置", new Vertex(16, 24, 0)));
			Assert.Equal(Color.Red.ToArgb(), CoreTests.Pixel(frame, 10, 24).ToArgb());
			Assert.Equal(0, CoreTests.Pixel(frame, 60, 24).A);
		}
	}
}
