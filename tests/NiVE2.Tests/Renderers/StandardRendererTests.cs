/*
 * Renders single frames through the standard renderer via Core and checks sampled pixels. Each
 * scenario builds solids and properties with EffectsB's Solid and Set, changes layer, light,
 * camera or renderer settings, and renders at 0.5 s or 0.05 s. Dump(frame) is added to each
 * failure message.
 */
using System.Drawing;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Tests.Core;
using NiVE2.Utils;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Renderers
{
	/// <summary>The standard renderer through Core: 2-D blending, 3-D light and shadow, motion blur, wire frame, and the viewer's helpers.</summary>
	public class StandardRendererTests
	{
		[Fact] public void BlendsA2DLayerWithItsModeAndOpacity() { InProgram.Run(GetType(), nameof(Blend2D)); }
		[Fact] public void CastsA3DShadowFromALightSeenThroughTheCamera() { InProgram.Run(GetType(), nameof(Shadow3D)); }
		[Fact] public void SmearsAFastLayerWithMotionBlur() { InProgram.Run(GetType(), nameof(MotionBlur)); }
		[Fact] public void DrawsOnlyTheOutlineInWireFrameMode() { InProgram.Run(GetType(), nameof(WireFrame)); }
		[Fact] public void PicksAndOutlinesTheLayerUnderAPoint() { InProgram.Run(GetType(), nameof(PickAndBoundingBox)); }

		/// <summary>
		/// Averages R, G and B into a brightness of 0 to 255 and ignores alpha.
		/// </summary>
		private static int Level(NBitmap frame, int x, int y)
		{
			Color c = CoreTests.Pixel(frame, x, y);
			return (c.R + c.G + c.B) / 3;
		}

		public static void Blend2D()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			IPropertyManager[] top = Solid(project, comp, Color.Blue, 16, 16).GetLayerMaterialManager();
			Solid(project, comp, Color.Red, 64, 48);
			// With ブレンド 2 and 50% opacity, the centre is expected to be red at 255 with about 128
			// of blue added. Outside the small solid, red shows unchanged.
			Set(top, "ブレンド", 2);
			Set(top, "不透明度", 50.0);
			NBitmap frame = comp.RenderingImage(0.5);
			Color c = CoreTests.Pixel(frame, 32, 24);
			Assert.True(c.A == 255 && c.R == 255 && c.G == 0 && System.Math.Abs(c.B - 128) <= 2, c + Dump(frame));
			Assert.Equal(Color.Red.ToArgb(), CoreTests.Pixel(frame, 5, 5).ToArgb());
		}

		public static void Shadow3D()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty floor = Solid(project, comp, Color.White, 64, 48);
			floor.Enable3D = true;
			// The floor receives shadows, and the caster floats 20 pixels toward the camera. The
			// light, type 2 and casting shadows, sits far to the left, and the camera aims at x 48
			// rather than the middle.
			Set(floor.GetLayerMaterialManager(), "シャドウを受ける", true);
			ILayerProperty caster = Solid(project, comp, Color.White, 16, 16);
			caster.Enable3D = true;
			Set(caster.GetLayerMaterialManager(), "位置", new Vertex(32, 24, -20));
			ILayerProperty light = comp.AddLight();
			Set(light.GetInputMaterialManager(), "種類", 2);
			Set(light.GetInputMaterialManager(), "シャドウを落とす", true);
			Set(light.GetLayerMaterialManager(), "位置", new Vertex(-40, 24, -100));
			ILayerProperty camera = comp.AddCamera();
			Set(camera.GetLayerMaterialManager(), "位置", new Vertex(48, 24, -888.9));
			Set(camera.GetLayerMaterialManager(), "目標点", new Vertex(48, 24, 0));
			NBitmap frame = comp.RenderingImage(0.5);
			// The shadow at (36, 24) must be under half the lit level at (36, 6), and the caster
			// at (16, 24) brighter than the floor. (56, 24) must stay transparent in the camera's
			// shifted view.
			int near = Level(frame, 16, 24), shadow = Level(frame, 36, 24), lit = Level(frame, 36, 6);
			Assert.True(near > lit && shadow < lit / 2 && CoreTests.Pixel(frame, 56, 24).A == 0, near + " " + shadow + " " + lit + Dump(frame));
		}

		public static void MotionBlur()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty layer = Solid(project, comp, Color.Red, 16, 16);
			IPropertyManager position = System.Array.Find(layer.GetLayerMaterialManager(), m => m.PropertyName == "位置");
			// The keys move the solid from x 0 to x 640 over 1 s, so at 0.05 s it is at 640 × 0.05
			// = 32.
			position.Add(new KeyFrame(0, new VertexProperty(new Vertex(0, 24, 0), (VertexProperty)position.DefaultProperty), PropertyInterpolationType.Liner));
			position.Add(new KeyFrame(1, new VertexProperty(new Vertex(640, 24, 0), (VertexProperty)position.DefaultProperty), PropertyInterpolationType.Liner));
			comp.EnableMotionBlur = true;
			layer.EnableMotionBlur = true;
			NBitmap frame = comp.RenderingImage(0.05);
			int a = CoreTests.Pixel(frame, 25, 24).A;
			// Blur smears the edge, so x 25 is only partly covered while the centre at 32 stays
			// fully opaque.
			Assert.True(a > 20 && a < 235 && CoreTests.Pixel(frame, 32, 24).A == 255, a + Dump(frame));
		}

		public static void WireFrame()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			Solid(project, comp, Color.Red, 32, 32);
			RendererSetting setting = comp.GetRendererSetting();
			// The setting is copied, RenderingMode is set to 1 and the setting is put back. The
			// 32×32 solid spans 16 to 48, so the outline at x 16 is drawn and the inside at x 40
			// stays empty.
			setting.Property["RenderingMode"] = 1;
			comp.SetRendererSetting(setting);
			NBitmap frame = comp.RenderingImage(0.5);
			Assert.True(CoreTests.Pixel(frame, 40, 24).A == 0 && CoreTests.Pixel(frame, 16, 24).A > 0, Dump(frame));
		}

		public static void PickAndBoundingBox()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty top = Solid(project, comp, Color.White, 16, 16);
			ILayerProperty bottom = Solid(project, comp, Color.Black, 64, 48);
			// The top 16×16 solid spans 24 to 40 across and 16 to 32 down, so (30, 20) picks it
			// and (5, 5) falls through to the full-frame bottom solid.
			Assert.Same(top, comp.PickLayer(30, 20, 0.5));
			Assert.Same(bottom, comp.PickLayer(5, 5, 0.5));
			NBitmap frame = comp.RenderingBoundingBox(comp.RenderingImage(0.5), top, 0.5, Color.Lime);
			// The lime box is drawn on the top solid's left edge at (24, 20), while (26, 18)
			// inside keeps its white.
			Color edge = CoreTests.Pixel(frame, 24, 20), inside = CoreTests.Pixel(frame, 26, 18);
			Assert.True(edge.G > 128 && edge.R < 128 && inside == Color.FromArgb(255, 255, 255), edge + " " + inside + Dump(frame));
		}
	}
}
