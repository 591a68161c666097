/*
 * Renders small compositions through Core and checks chosen pixels of the frame at 0.5 s against
 * the alpha or colour each matte, wipe or blend should leave. Each fact hands its static method to
 * InProgram.Run, so the scene is built and rendered in a process of its own. The methods share
 * only the pixel helpers and WithHalves. Most probes sit at x=10 and x=50, left and right of
 * column 32, the middle of the 64-wide frame.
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
	/// <summary>Mattes, masks, wipes and layer blends G-Z, rendered through Core.</summary>
	public class EffectsBMatte
	{
		[Fact] public void TrackMatTakesAlphaFromTheMatteLayersLuminance() { InProgram.Run(GetType(), nameof(TrackMat)); }
		[Fact] public void LayerBlendMultipliesTheOtherLayer() { InProgram.Run(GetType(), nameof(LayerBlend)); }
		[Fact] public void GarbageMatMasksInsideItsPoints() { InProgram.Run(GetType(), nameof(GarbageMat)); }
		[Fact] public void RadialWipeWipesClockwise() { InProgram.Run(GetType(), nameof(RadialWipe)); }
		[Fact] public void LinearWipeWipesFromTheLeft() { InProgram.Run(GetType(), nameof(LinearWipe)); }
		[Fact] public void InflateGrowsTheShapeInItsColour() { InProgram.Run(GetType(), nameof(Inflate)); }

		/// <summary>The frame of a red 64x48 solid whose effect reads the hidden black and white halves.</summary>
		private static NBitmap WithHalves(string effect, string layerProperty, System.Action<IPropertyManager[]> set)
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty halves = Halves(project, comp);
			// With video off the layer is kept out of the rendered frame, so any of its pixels
			// that appear there come through the effect.
			halves.EnableVideo = false;
			IPropertyManager[] m = Add(Solid(project, comp, Color.Red, 64, 48), effect).GetPropertyManager();
			// The effect finds its source layer by that layer's ItemCode, which is set before the
			// caller's own settings run.
			Set(m, layerProperty, halves.ItemCode);
			set(m);
			return comp.RenderingImage(0.5);
		}

		private static void Transparent(NBitmap frame, int x, int y)
		{
			// The probe position and a dump of the frame go into the failure message, so a failing
			// run shows the whole image.
			Assert.True(CoreTests.Pixel(frame, x, y).A == 0, "(" + x + "," + y + ")" + Dump(frame));
		}

		private static void Opaque(Color color, NBitmap frame, int x, int y)
		{
			Assert.True(CoreTests.Pixel(frame, x, y).ToArgb() == color.ToArgb(), "(" + x + "," + y + ") " + CoreTests.Pixel(frame, x, y) + Dump(frame));
		}

		public static void TrackMat()
		{
			// Only the alpha changes here: the red solid must be fully transparent at (10,24) yet
			// stay exactly red at (50,24).
			NBitmap frame = WithHalves("TrackMat", "マットレイヤー", m => Set(m, "マットに使用", 2));
			Transparent(frame, 10, 24);
			Opaque(Color.Red, frame, 50, 24);
		}

		public static void LayerBlend()
		{
			// With blend setting 4 the left probe must come out exact black and the right one
			// unchanged red.
			NBitmap frame = WithHalves("LayerBlend", "重ねるレイヤー", m => Set(m, "ブレンド", 4));
			Opaque(Color.Black, frame, 10, 24);
			Opaque(Color.Red, frame, 50, 24);
		}

		public static void GarbageMat()
		{
			NBitmap frame = Render(Color.White, 64, 48, "GarbageMat", m =>
			{
				// The four vertices close a rectangle over columns 0 to 32 of all 48 rows, the
				// frame's left half; (10,24) inside it must be transparent and (50,24) outside
				// must stay white.
				foreach (var v in new[] { new Vertex(0, 0, 0), new Vertex(32, 0, 0), new Vertex(32, 48, 0), new Vertex(0, 48, 0) })
					AddPoint(m, "マットポイント", v);
			});
			Transparent(frame, 10, 24);
			Opaque(Color.White, frame, 50, 24);
		}

		public static void RadialWipe()
		{
			// At 50.0 the right side must be gone both above (50,10) and below (50,40) the centre
			// row, while (10,24) on the left remains.
			NBitmap frame = Render(Color.White, 64, 48, "RadialWipe", m => Set(m, "変換終了", 50.0));
			Opaque(Color.White, frame, 10, 24);
			Transparent(frame, 50, 10);
			Transparent(frame, 50, 40);
		}

		public static void LinearWipe()
		{
			NBitmap frame = Render(Color.White, 64, 48, "LinearWipe", m => Set(m, "変換終了", 50.0));
			Transparent(frame, 10, 24);
			Opaque(Color.White, frame, 50, 24);
		}

		public static void Inflate()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			// The blue 16x16 solid sits in a nested composition, so Inflate works on that layer's
			// image; the frame must be red at (21,24), blue at (32,24) and empty at (10,24).
			Set(Add(Nested(project, comp, n => Solid(project, n, Color.Blue, 16, 16)), "Inflate").GetPropertyManager(), "サイズ", 4.0);
			NBitmap frame = comp.RenderingImage(0.5);
			Opaque(Color.Red, frame, 21, 24);
			Opaque(Color.Blue, frame, 32, 24);
			Transparent(frame, 10, 24);
		}
	}
}
