/*
 * Each test puts an expression control and a target effect on one layer, makes the target's
 * expression copy the control's value into one of its own properties, then changes the control and
 * checks the render at 0.5 s. Hand turns expressions on, adds both effects and writes the
 * expression source as a string. The short overload also creates the project and stores the
 * composition in the static comp field that At and Count read. Count tallies bright pixels in a
 * band of rows, which suits tests where text or displacement moves many pixels.
 */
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
	/// The expression controls: each holds a value that a C# expression of the next effect on the
	/// same layer copies into one of that effect's properties.
	/// </summary>
	public class EffectsAExpressionTests
	{
		private static ICompositionProperty comp;

		/// <summary>
		/// A layer of the item with the control first and the target effect second; the target's
		/// expression copies the control's value into its own property.
		/// </summary>
		private static IEffectProperty[] Hand(Project project, InputChild item, string control, string controlProperty, string target, string targetProperty)
		{
			// Set on the Project type itself, not on this project instance.
			Project.EnableExpression = true;
			ILayerProperty layer = Fx.Layer(project, comp, item);
			// The expression takes effect 0 of its layer as the control, so the control must be
			// added before the target.
			IEffectProperty c = Fx.Add(layer, control), t = Fx.Add(layer, target);
			t.Expression.MainCode = "IEffect control = ((ILayer)thisItem.ParentItem).GetEffect()[0];" +
				" PropertyBase p = property.GetProperty(thisItem, \"" + targetProperty + "\");" +
				" p.Value = property.GetProperty(control, \"" + controlProperty + "\").Value; property.SetProperty(thisItem, p);";
			t.EnableExpression = true;
			return new[] { c, t };
		}

		private static IEffectProperty Hand(Color color, string control, string controlProperty, string target, string targetProperty)
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			// Returns element 0, the control, because tests set its value; Target finds the other
			// effect.
			return Hand(project, new ColorImageInput(color, new Size(64, 48)), control, controlProperty, target, targetProperty)[0];
		}

		private static IEffectProperty Target(IEffectProperty control)
		{
			// Any effect other than the control; with the two effects Hand adds, that is the
			// target.
			return control.Layer.GetEffectProperty().First(e => e != control);
		}

		private static Color At(int x, int y)
		{
			return CoreTests.Pixel(comp.RenderingImage(0.5), x, y);
		}

		private static int Count(int top, int bottom)
		{
			NBitmap image = comp.RenderingImage(0.5);
			// Walks indices top·64 to bottom·64 − 1 and maps each to x = i % 64, y = i / 64 for a
			// 64 px width; Count(24, 25), for example, reads row 24 alone and yields at most 64.
			return Enumerable.Range(top * 64, (bottom - top) * 64).Count(i => CoreTests.Pixel(image, i % 64, i / 64).R > 128);
		}

		[Fact] public void SliderControlDrivesANumber() { InProgram.Run(GetType(), nameof(Slider)); }
		public static void Slider()
		{
			Fx.Set(Hand(Color.Black, "ExpressionSliderControl", "スライダ", "FillColor", "不透明度"), "スライダ", 50.0);
			// Slider 50 copied into opacity gives alpha about 128, 50 % of 255.
			Assert.InRange(At(10, 10).A, 120, 135);
		}

		[Fact] public void RadianControlDrivesANumber() { InProgram.Run(GetType(), nameof(Radian)); }
		public static void Radian()
		{
			Fx.Set(Hand(Color.Black, "ExpressionRadianControl", "角度", "FillColor", "不透明度"), "角度", 25.0);
			// 25 copied into opacity gives alpha about 64, 25 % of 255; the range 58–70 allows for
			// rounding.
			Assert.InRange(At(10, 10).A, 58, 70);
		}

		[Fact] public void ColorControlDrivesAColour() { InProgram.Run(GetType(), nameof(ColorControl)); }
		public static void ColorControl()
		{
			Fx.Set(Hand(Color.Black, "ExpressionColorControl", "色", "FillColor", "色"), "色", Color.Blue);
			Assert.Equal(Color.Blue.ToArgb(), At(10, 10).ToArgb());
		}

		[Fact] public void CheckBoxControlDrivesASwitch() { InProgram.Run(GetType(), nameof(CheckBox)); }
		public static void CheckBox()
		{
			IEffectProperty c = Hand(Color.Black, "ExpressionCheckBoxControl", "チェックボックス", "Circle", "円を反転");
			// Before the checkbox is set, the disc centre is bright; once true is copied, the same
			// pixel must turn dark.
			Assert.Equal(255, At(32, 24).R);
			Fx.Set(c, "チェックボックス", true);
			Assert.Equal(0, At(32, 24).R);
		}

		[Fact] public void PointControlDrivesAPoint() { InProgram.Run(GetType(), nameof(Point)); }
		public static void Point()
		{
			IEffectProperty c = Hand(Color.Black, "ExpressionPointControl", "ポイント", "Circle", "中心点");
			Fx.Set(c, "ポイント", new Vertex(8, 8, 0));
			Fx.Set(Target(c), "半径", 4.0);
			// A disc of radius 4 at 8, 8 lights that pixel, while 32, 24 stays dark.
			Assert.Equal(255, At(8, 8).R);
			Assert.Equal(0, At(32, 24).R);
		}

		[Fact] public void TextControlDrivesAText() { InProgram.Run(GetType(), nameof(Text)); }
		public static void Text()
		{
			IEffectProperty c = Hand(Color.White, "ExpressionTextControl", "テキスト", "DrawText", "テキスト");
			// 64 × 48 = 3072, so every pixel is bright before the control supplies text.
			Assert.Equal(64 * 48, Count(0, 48));
			Fx.Set(c, "テキスト", "WW");
			Assert.NotEqual(64 * 48, Count(0, 48));
		}

		[Fact] public void FontControlDrivesAFont() { InProgram.Run(GetType(), nameof(FontControl)); }
		public static void FontControl()
		{
			IEffectProperty c = Hand(Color.White, "ExpressionFontControl", "フォント", "DrawText", "フォント");
			// Rows 0–15 hold 64 × 16 = 1024 pixels, all bright at first; the size-30 font must
			// darken some of them.
			Assert.Equal(64 * 16, Count(0, 16));
			Fx.Set(c, "フォント", new Font(FontFamily.GenericSansSerif, 30));
			Assert.NotEqual(64 * 16, Count(0, 16));
		}

		[Fact] public void LayerControlDrivesALayer() { InProgram.Run(GetType(), nameof(LayerControl)); }
		public static void LayerControl()
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			ILayerProperty map = Fx.Layer(project, comp, new ColorImageInput(Color.White, new Size(64, 48)));
			map.EnableVideo = false;
			IEffectProperty[] fx = Hand(project, new DrawnInput(new Size(64, 48), g => { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 0, 0, 32, 48); }),
				"ExpressionLayerControl", "レイヤー", "DisplacementMap", "マップレイヤー");
			Fx.Set(fx[1], "垂直置き換えに使用", 9);
			// With no map layer chosen yet, row 24 keeps its 32 bright pixels, and choosing the
			// hidden white layer through the control must change that count.
			Assert.Equal(32, Count(24, 25));
			Fx.Set(fx[0], "レイヤー", map.ItemCode);
			Assert.NotEqual(32, Count(24, 25));
		}
	}
}
