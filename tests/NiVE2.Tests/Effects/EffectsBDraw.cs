/*
 * Each test renders one drawing or lighting effect through EffectsB.Render or RenderHalves and
 * checks brightness levels at a few points; a failing check prints the frame with Dump.
 */
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Tests.Core;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Effects
{
	/// <summary>Drawing and lighting effects G-Z, rendered through Core.</summary>
	public class EffectsBDraw
	{
		[Fact] public void GradientRunsFromStartToEndColour() { InProgram.Run(GetType(), nameof(Gradient)); }
		[Fact] public void LightBurstCastsRaysAwayFromItsCentre() { InProgram.Run(GetType(), nameof(LightBurst)); }
		[Fact] public void SimpleLensFlareLightsAroundItsSource() { InProgram.Run(GetType(), nameof(SimpleLensFlare)); }
		[Fact] public void SpotLightLightsItsSpotOverTheAmbient() { InProgram.Run(GetType(), nameof(SpotLight)); }

		/// <summary>
		/// The mean of R, G and B under integer division, so pure red (255, 0, 0) gives 85.
		/// </summary>
		private static int Level(NBitmap frame, int x, int y)
		{
			Color c = CoreTests.Pixel(frame, x, y);
			return (c.R + c.G + c.B) / 3;
		}

		public static void Gradient()
		{
			NBitmap frame = Render(Color.Red, 64, 48, "Gradient", null);
			// The corners must be near black and near white, the middle near half, and the middle
			// fully opaque.
			Assert.True(Level(frame, 0, 0) < 8 && Level(frame, 63, 47) > 247, Dump(frame));
			Assert.InRange(Level(frame, 32, 24), 100, 155);
			Assert.Equal(255, CoreTests.Pixel(frame, 32, 24).A);
		}

		public static void LightBurst()
		{
			NBitmap frame = RenderHalves("LightBurst", m => { Set(m, "範囲", 30.0); Set(m, "中心点", new Vertex(63, 24, 0)); });
			// Brightness must rise toward the centre at 63, 24: x = 28 must be lit and brighter
			// than x = 24, while x = 2 stays at 0.
			Assert.True(Level(frame, 28, 24) > 64 && Level(frame, 28, 24) > Level(frame, 24, 24) && Level(frame, 2, 24) == 0, Dump(frame));
		}

		public static void SimpleLensFlare()
		{
			NBitmap frame = Render(Color.Black, 64, 48, "SimpleLensFlare", null);
			Assert.True(Level(frame, 16, 12) > 100 && Level(frame, 60, 44) < 16, Dump(frame));
		}

		public static void SpotLight()
		{
			NBitmap frame = Render(Color.White, 64, 48, "SpotLight", null);
			// The centre must be near white, and the corner 1, 1 within 10 of 128.
			Assert.True(Level(frame, 32, 24) > 245 && System.Math.Abs(Level(frame, 1, 1) - 128) < 10, Dump(frame));
		}
	}
}
