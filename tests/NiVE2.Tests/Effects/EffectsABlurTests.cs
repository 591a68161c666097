/*
 * Rendering tests for preset blur and stylising effects. Each test makes a new project and
 * composition with one 64x48 drawn layer, adds the named effect, may set its properties, and
 * samples pixels of the composition rendered at time 0.5. Drawn stores the composition in a static
 * field that At reads, so At must be called after Drawn in the same test. Each Fact runs its
 * static method by name through InProgram.Run.
 */
using System;
using System.Drawing;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Tests.Core;
using Xunit;

namespace NiVE2.Tests.Effects
{
	/// <summary>
	/// Blurs and stylising effects, on drawn layers with hard edges.
	/// </summary>
	public class EffectsABlurTests
	{
		/// <summary>
		/// Every Drawn call overwrites this field, and At always reads the composition of the
		/// latest call.
		/// </summary>
		private static ICompositionProperty comp;

		private static IEffectProperty Drawn(string effect, Action<Graphics> draw)
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			return Fx.Add(Fx.Layer(project, comp, new DrawnInput(new Size(64, 48), draw)), effect);
		}

		private static IEffectProperty Halves(string effect)
		{
			// White covers x 0 to 31 and black x 32 to 63, so x 31 and 32 sit on either side of
			// the edge.
			return Drawn(effect, g => { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 0, 0, 32, 48); });
		}

		private static Color At(int x, int y)
		{
			return CoreTests.Pixel(comp.RenderingImage(0.5), x, y);
		}

		[Fact] public void BilateralBlurSmoothsSmallStepsAndKeepsEdges() { InProgram.Run(GetType(), nameof(BilateralBlur)); }
		public static void BilateralBlur()
		{
			// On top, 100 gray meets 110 gray, a small step the blur must smooth, so R at (31, 10)
			// falls between 101 and 109. Below, black meets white, a large step, and (31, 36)
			// stays 0.
			IEffectProperty fx = Drawn("BilateralBlur", g =>
			{
				g.Clear(Color.FromArgb(110, 110, 110));
				g.FillRectangle(new SolidBrush(Color.FromArgb(100, 100, 100)), 0, 0, 32, 24);
				g.FillRectangle(Brushes.Black, 0, 24, 32, 24);
				g.FillRectangle(Brushes.White, 32, 24, 32, 24);
			});
			Fx.Set(fx, "範囲", 3.0);
			Assert.InRange(At(31, 10).R, 101, 109);
			Assert.Equal(0, At(31, 36).R);
		}

		[Fact] public void ChannelBlurBlursOneChannel() { InProgram.Run(GetType(), nameof(ChannelBlur)); }
		public static void ChannelBlur()
		{
			Fx.Set(Halves("ChannelBlur"), "範囲", 3.0);
			// With only the range set, blue at the white side of the edge is blurred into the
			// middle while red stays 255.
			Color c = At(31, 24);
			Assert.InRange(c.B, 1, 254);
			Assert.Equal(255, c.R);
		}

		[Fact] public void DirectionalBlurBlursAlongItsDirection() { InProgram.Run(GetType(), nameof(DirectionalBlur)); }
		public static void DirectionalBlur()
		{
			IEffectProperty fx = Halves("DirectionalBlur");
			Fx.Set(fx, "範囲", 4.0);
			Assert.InRange(At(31, 24).R, 1, 254);
			// At 90 degrees the blur no longer crosses the vertical edge, so x 31 stays full
			// white.
			Fx.Set(fx, "方向", 90.0);
			Assert.Equal(255, At(31, 24).R);
		}

		[Fact] public void DiffusionScattersPixelsAcrossTheEdge() { InProgram.Run(GetType(), nameof(Diffusion)); }
		public static void Diffusion()
		{
			Halves("Diffusion");
			NBitmap image = comp.RenderingImage(0.5);
			// The strip right of the edge has 10 * 48 = 480 pixels; the range 1 to 479 demands
			// that some white is scattered into it, but not all.
			int white = 0;
			for (int y = 0; y < 48; y++)
				for (int x = 32; x < 42; x++)
					if (CoreTests.Pixel(image, x, y).R > 128) white++;
			Assert.InRange(white, 1, 479);
		}

		[Fact] public void DropShadowDrawsTheShadowOffset() { InProgram.Run(GetType(), nameof(DropShadow)); }
		public static void DropShadow()
		{
			Drawn("DropShadow", g => g.FillRectangle(Brushes.White, 16, 16, 16, 16));
			// The white square ends at 32, so (34, 34) lies in the default shadow: black at about
			// half alpha. Above and left of the square, (14, 14) stays transparent.
			Color shadow = At(34, 34);
			Assert.InRange(shadow.A, 120, 135);
			Assert.Equal(0, shadow.R);
			Assert.Equal(Color.White.ToArgb(), At(20, 20).ToArgb());
			Assert.Equal(0, At(14, 14).A);
		}

		[Fact] public void CartoonDrawsEdgeLines() { InProgram.Run(GetType(), nameof(Cartoon)); }
		public static void Cartoon()
		{
			Halves("Cartoon");
			// At the edge red drops to at most 200, while (10, 24), away from the edge, stays
			// white.
			Assert.InRange(At(31, 24).R, 0, 200);
			Assert.Equal(255, At(10, 24).R);
		}

		[Fact] public void CrossDrawsStreaksFromBrightSpots() { InProgram.Run(GetType(), nameof(Cross)); }
		public static void Cross()
		{
			// The white spot covers x 31 to 32 and y 23 to 24. (36, 28) lies on a diagonal from it
			// and gets light, while (37, 24) lies on its row and stays black.
			Drawn("Cross", g => { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 31, 23, 2, 2); });
			Assert.NotEqual(0, At(36, 28).R);
			Assert.Equal(0, At(37, 24).R);
		}
	}
}
