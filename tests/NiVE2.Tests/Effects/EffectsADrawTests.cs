/*
 * Each test puts one drawing effect on a 64×48 solid or on a drawn two-part image, renders at 0.5
 * s and checks that the drawing shows where expected. Solid, and the ColorRemap test, store the
 * new composition in the static comp field that At renders from, so one of them must run before
 * any pixel read. Tests that read many pixels render once and sample the NBitmap directly rather
 * than rendering per pixel through At.
 */
using System;
using System.Drawing;
using System.Linq;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using Xunit;

namespace NiVE2.Tests.Effects
{
	/// <summary>
	/// Effects that draw onto the layer: shapes, gradients, text, lightning, noise and colour maps.
	/// </summary>
	public class EffectsADrawTests
	{
		private static ICompositionProperty comp;

		private static IEffectProperty Solid(string effect, Color color)
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			return Fx.Add(Fx.Layer(project, comp, new ColorImageInput(color, new Size(64, 48))), effect);
		}

		private static Color At(int x, int y)
		{
			return CoreTests.Pixel(comp.RenderingImage(0.5), x, y);
		}

		[Fact] public void CircleDrawsADiscAtItsCentre() { InProgram.Run(GetType(), nameof(Circle)); }
		public static void Circle()
		{
			IEffectProperty fx = Solid("Circle", Color.Black);
			Fx.Set(fx, "半径", 10.0);
			Fx.Set(fx, "カラー", Color.Red);
			Assert.Equal(Color.Red.ToArgb(), At(32, 24).ToArgb());
			// 32, 38 is 14 px below 32, 24 and so outside the radius of 10, which leaves the black
			// background showing there.
			Assert.Equal(Color.Black.ToArgb(), At(32, 38).ToArgb());
		}

		[Fact] public void ColorsQuadTakesEachPointsColourNearIt() { InProgram.Run(GetType(), nameof(ColorsQuad)); }
		public static void ColorsQuad()
		{
			Solid("ColorsQuad", Color.Black);
			Color near1 = At(6, 5), near4 = At(57, 43);
			// The bounds are loose: the pixels 6, 5 and 57, 43, near opposite corners, need only
			// lean toward yellow and toward blue.
			Assert.True(near1.R > 200 && near1.G > 200 && near1.B < 60, near1.ToString());
			Assert.True(near4.B > 200 && near4.R < 60 && near4.G < 60, near4.ToString());
		}

		[Fact] public void DischargeDrawsLightningFromItsOrigin() { InProgram.Run(GetType(), nameof(Discharge)); }
		public static void Discharge()
		{
			Fx.Set(Solid("Discharge", Color.Black), "原点", new Vertex(16, 30, 0));
			NBitmap image = comp.RenderingImage(0.5);
			Color origin = CoreTests.Pixel(image, 16, 30);
			Assert.True(origin.R > 150 && origin.B > 200, origin.ToString());
		}

		[Fact] public void DrawTextWritesTheTextInTheMiddle() { InProgram.Run(GetType(), nameof(DrawText)); }
		public static void DrawText()
		{
			IEffectProperty fx = Solid("DrawText", Color.Black);
			Fx.Set(fx, "文字色", Color.White);
			NBitmap image = comp.RenderingImage(0.5);
			Assert.Contains(Enumerable.Range(0, 64), x => CoreTests.Pixel(image, x, 24).R == 255);
			// Row 2 must stay fully black, so the text stays clear of the top edge.
			Assert.DoesNotContain(Enumerable.Range(0, 64), x => CoreTests.Pixel(image, x, 2).R != 0);
			// Opacity 100 is alpha 255: above the text, where only a 40 wide white edge covers, it is pure white.
			Fx.Set(fx, "縁取り", true);
			Fx.Set(fx, "縁の色", Color.White);
			Fx.Set(fx, "縁の太さ", 40.0);
			Assert.Equal(255, At(32, 10).R);
		}

		[Fact] public void FractalNoiseVariesWithItsSeed() { InProgram.Run(GetType(), nameof(FractalNoise)); }
		public static void FractalNoise()
		{
			IEffectProperty fx = Solid("FractalNoise", Color.Black);
			byte[] first = comp.RenderingImage(0.5).GetData();
			// Taking one byte out of every four samples a single channel; more than 20 distinct
			// values there means noise rather than a flat fill.
			Assert.True(first.Where((b, i) => i % 4 == 2).Distinct().Count() > 20);
			Fx.Set(fx, "ランダムシード", 7.0);
			// first was read before the seed change, so the comparison is between two separate
			// renders.
			Assert.False(first.SequenceEqual(comp.RenderingImage(0.5).GetData()));
		}

		[Fact] public void ColorRemapMapsTheRedChannelThroughTheGradient() { InProgram.Run(GetType(), nameof(ColorRemap)); }
		public static void ColorRemap()
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			// The left 32 columns are (128, 0, 0) and the rest lime, whose red is 0.
			IEffectProperty fx = Fx.Add(Fx.Layer(project, comp, new DrawnInput(new Size(64, 48), g => { g.Clear(Color.Lime); g.FillRectangle(new SolidBrush(Color.FromArgb(128, 0, 0)), 0, 0, 32, 48); })), "ColorRemap");
			Fx.Set(fx, "入力", 1);
			var output = (IAddablePropertyManager)fx.GetPropertyManager().First(m => m.PropertyName == "出力");
			// Adds one output entry, created from the first type the addable property offers, in
			// the way its add button does.
			output.AddProperty((PropertySetBase)Activator.CreateInstance(((AddablePropertyBase)output.DefaultProperty).PropertyTypes[0], "出力"), true);
			Color mid = At(10, 10);
			// Red 128 must come out as a grey between 126 and 130, and red 0 in the lime half as
			// pure black.
			Assert.True(mid.R == mid.G && mid.G == mid.B && mid.B >= 126 && mid.B <= 130, mid.ToString());
			Assert.Equal(Color.Black.ToArgb(), At(50, 10).ToArgb());
		}
	}
}
