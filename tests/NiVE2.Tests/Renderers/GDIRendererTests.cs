/*
 * Renders one 2-D frame through the GDI renderer plugin. A composition using that renderer gets a
 * 16×16 red solid at half opacity, moved to (16, 16), over a 64×48 blue solid, and the frame at
 * 0.5 s is sampled.
 */
using System.Drawing;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using NiVE2.Utils;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Renderers
{
	/// <summary>The obsolete but registered GDI renderer composes a 2-D frame.</summary>
	public class GDIRendererTests
	{
		[Fact] public void ComposesA2DFrame() { InProgram.Run(GetType(), nameof(Frame2D)); }

		public static void Frame2D()
		{
			const string renderer = "NiVE2.PresetPlugin.Renderer.GDIRenderer";
			var project = new Project();
			project.Input.AddInput(project.AddComposition(Project.RendererPlugin[renderer], new CompositionSetting("gdi", renderer, new Size(64, 48), 30, 2, 180, 0, 4)));
			ICompositionProperty comp = project.GetComposition()[0];
			ILayerProperty red = Solid(project, comp, Color.Red, 16, 16);
			Solid(project, comp, Color.Blue, 64, 48);
			Set(red.GetLayerMaterialManager(), "位置", new Vertex(16, 16, 0));
			Set(red.GetLayerMaterialManager(), "不透明度", 50.0);
			NBitmap frame = comp.RenderingImage(0.5);
			Color c = CoreTests.Pixel(frame, 16, 16);
			// Half red over blue gives about (128, 0, 127) at (16, 16). At (40, 30), outside the
			// red solid, blue shows on its own.
			Assert.True(System.Math.Abs(c.R - 128) <= 3 && System.Math.Abs(c.B - 127) <= 3 && c.G == 0, c + Dump(frame));
			Assert.Equal(Color.Blue.ToArgb(), CoreTests.Pixel(frame, 40, 30).ToArgb());
		}
	}
}
