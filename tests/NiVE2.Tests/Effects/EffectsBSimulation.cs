/*
 * Runs the 3-D and particle effects on solids, each in its own process through InProgram.Run. The
 * frame is judged by sampling or counting pixels rather than by fixed shapes, so the checks hold
 * without exact geometry.
 */
using System.Drawing;
using NiVE2.Core;
using NiVE2.Drawing;
using NiVE2.Tests.Core;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Effects
{
	/// <summary>The simulation effects G-Z (3-D and particles), rendered through Core.</summary>
	public class EffectsBSimulation
	{
		[Fact] public void HorizonSurroundsTheCameraWithTheSourceLayer() { InProgram.Run(GetType(), nameof(Horizon)); }
		[Fact] public void ParticleShootsParticlesFromTheCannon() { InProgram.Run(GetType(), nameof(Particle)); }
		[Fact] public void PixelPolyShattersTheLayer() { InProgram.Run(GetType(), nameof(PixelPoly)); }
		[Fact] public void SphereGridDrawsAGridOfSpheres() { InProgram.Run(GetType(), nameof(SphereGrid)); }

		public static void Horizon()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			ILayerProperty source = Solid(project, comp, Color.Red, 64, 48);
			source.EnableVideo = false;
			Set(Add(Solid(project, comp, Color.Black, 64, 48), "Horizon").GetPropertyManager(), "ソースレイヤー", source.ItemCode);
			NBitmap frame = comp.RenderingImage(0.5);
			// Samples every 6th row and column, 8 rows by 11 columns for 88 points; each must be
			// opaque and strongly red, so the red source covers the whole frame with no black
			// showing.
			for (int y = 0; y < 48; y += 6)
				for (int x = 0; x < 64; x += 6)
				{
					Color c = CoreTests.Pixel(frame, x, y);
					Assert.True(c.A == 255 && c.R > 150 && c.G < 30 && c.B < 30, "(" + x + "," + y + ") " + c + Dump(frame));
				}
		}

		public static void Particle()
		{
			NBitmap frame = Render(Color.Black, 64, 48, "Particle", null);
			int above = 0, below = 0;
			// Bright pixels are counted above row 24 and below row 36, and rows 24 to 36 count
			// toward neither; at least 51 must lie above and none below.
			for (int y = 0; y < 48; y++)
				for (int x = 0; x < 64; x++)
					if (CoreTests.Pixel(frame, x, y).R > 128)
					{
						if (y < 24) above++;
						else if (y > 36) below++;
					}
			Assert.True(above > 50 && below == 0, Dump(frame));
		}

		public static void PixelPoly()
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			Add(Nested(project, comp, n => Solid(project, n, Color.White, 32, 32)), "PixelPoly");
			NBitmap frame = comp.RenderingImage(0.1);
			int outside = 0, holes = 0;
			for (int y = 0; y < 48; y++)
				for (int x = 0; x < 64; x++)
				{
					// This is the area of a 32x32 square centred in a 64x48 frame: columns 16-47
					// and rows 8-39.
					bool inside = x >= 16 && x < 48 && y >= 8 && y < 40;
					int a = CoreTests.Pixel(frame, x, y).A;
					if (!inside && a > 0) outside++;
					if (inside && a == 0) holes++;
				}
			// At 0.1 s, more than 50 pixels must have left the square and more than 50 inside it
			// must have opened.
			Assert.True(outside > 50 && holes > 50, Dump(frame));
		}

		public static void SphereGrid()
		{
			NBitmap frame = Render(Color.Black, 64, 48, "SphereGrid", null);
			// The centre must be bright, and (26,24), six columns left of it, fully transparent.
			Assert.True(CoreTests.Pixel(frame, 32, 24).R > 200 && CoreTests.Pixel(frame, 26, 24).A == 0, Dump(frame));
		}
	}
}
