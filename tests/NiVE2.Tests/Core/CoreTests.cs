using System.Drawing;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.Core
{
	public class CoreTests
	{
		private const string Renderer = "NiVE2.PresetPlugin.Renderer.StandardRenderer";

		internal static ICompositionProperty NewComposition(Project project, double frameRate = 30)
		{
			InputBase item = project.AddComposition(Project.RendererPlugin[Renderer], new CompositionSetting("comp", Renderer, new Size(64, 48), frameRate, 2, 180, 0, 4));
			project.Input.AddInput(item);
			return project.GetComposition()[0];
		}

		internal static Color Pixel(NBitmap image, int x, int y)
		{
			byte[] d = image.GetData();
			int i = (y * image.Width + x) * 4;
			return Color.FromArgb(d[i + 3], d[i + 2], d[i + 1], d[i]);
		}

		[Fact]
		public void SolidLayerRendersItsColourAtItsPosition()
		{
			InProgram.Run(GetType(), nameof(SolidLayer));
		}

		public static void SolidLayer()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			InputChild[] solid = project.Input.AddInput(new ColorImageInput(Color.Red, new Size(16, 16)));
			comp.AddLayer(solid[0], "solid");
			NBitmap frame = comp.RenderingImage(0.5);
			Assert.Equal(new Size(64, 48), frame.Size);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 32, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 2, 2).A);
		}
	}
}
