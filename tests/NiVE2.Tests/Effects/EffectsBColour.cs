/*
 * Each colour test renders one 16×16 solid with one effect through EffectsB.Render and reads the
 * single pixel 32, 24 of the frame at 0.5 s. Near compares all four channels, alpha included,
 * within a tolerance of 2 unless a test passes a larger one. The grain tests instead count how
 * many pixels in a 16×16 block differ from the block's first pixel. Each [Fact] hands its static
 * method by name to InProgram.Run.
 */
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Tests.Core;
using Xunit;
using static NiVE2.Tests.Effects.EffectsB;

namespace NiVE2.Tests.Effects
{
	/// <summary>Colour effects G-Z, each on a solid in a composition, rendered through Core.</summary>
	public class EffectsBColour
	{
		[Fact] public void InverseColorInvertsRgb() { InProgram.Run(GetType(), nameof(InverseColor)); }
		[Fact] public void MonochromeMakesGrey() { InProgram.Run(GetType(), nameof(Monochrome)); }
		[Fact] public void SepiaTintsGreyBrown() { InProgram.Run(GetType(), nameof(Sepia)); }
		[Fact] public void MultiToneMapsMidtone() { InProgram.Run(GetType(), nameof(MultiTone)); }
		[Fact] public void LuminanceAndContrastBrightens() { InProgram.Run(GetType(), nameof(LuminanceAndContrast)); }
		[Fact] public void PosterizationCutsLevels() { InProgram.Run(GetType(), nameof(Posterization)); }
		[Fact] public void UnMultipleTurnsDarkIntoTransparency() { InProgram.Run(GetType(), nameof(UnMultiple)); }
		[Fact] public void LuminousKeyKeysItsLuminance() { InProgram.Run(GetType(), nameof(LuminousKey)); }
		[Fact] public void GrainAddsNoise() { InProgram.Run(GetType(), nameof(Grain)); }
		[Fact] public void GrainHLSAddsNoise() { InProgram.Run(GetType(), nameof(GrainHLS)); }

		/// <summary>
		/// Each channel is checked on its own, so one channel off by more than the tolerance fails,
		/// and the message shows both colours.
		/// </summary>
		private static void Near(Color expected, Color actual, int tolerance = 2)
		{
			Assert.True(System.Math.Abs(expected.A - actual.A) <= tolerance && System.Math.Abs(expected.R - actual.R) <= tolerance
				&& System.Math.Abs(expected.G - actual.G) <= tolerance && System.Math.Abs(expected.B - actual.B) <= tolerance,
				"expected " + expected + ", got " + actual);
		}

		public static void InverseColor()
		{
			// Inverting (255, 100, 0) gives 255 minus each channel, (0, 155, 255).
			Near(Color.FromArgb(0, 155, 255), CoreTests.Pixel(Render(Color.FromArgb(255, 100, 0), 16, 16, "InverseColor", null), 32, 24));
			// The hue alone turns half way round: green becomes magenta.
			Near(Color.FromArgb(255, 0, 255), CoreTests.Pixel(Render(Color.FromArgb(0, 255, 0), 16, 16, "InverseColor", m => Set(m, "色空間", 5)), 32, 24));
		}

		public static void Monochrome()
		{
			Color c = CoreTests.Pixel(Render(Color.FromArgb(200, 100, 50), 16, 16, "Monochrome", null), 32, 24);
			// Equal channels strictly between 50 and 200 mean a grey mixed from the input (200,
			// 100, 50), rather than a copy of its largest or smallest channel.
			Assert.True(c.R == c.G && c.G == c.B && c.R > 50 && c.R < 200, c.ToString());
		}

		public static void Sepia()
		{
			Color c = CoreTests.Pixel(Render(Color.FromArgb(128, 128, 128), 16, 16, "Sepia", null), 32, 24);
			Assert.True(c.R > c.G && c.G > c.B, c.ToString());
		}

		public static void MultiTone()
		{
			// Mid grey must land within 8 of SaddleBrown on every channel.
			Near(Color.SaddleBrown, CoreTests.Pixel(Render(Color.FromArgb(128, 128, 128), 16, 16, "MultiTone", null), 32, 24), 8);
		}

		public static void LuminanceAndContrast()
		{
			Color c = CoreTests.Pixel(Render(Color.FromArgb(100, 100, 100), 16, 16, "LuminanceAndContrast", m => Set(m, "輝度", 50.0)), 32, 24);
			// Brightness 50 must lift grey 100 above 120 while keeping the three channels equal.
			Assert.True(c.R > 120 && c.R == c.G && c.G == c.B, c.ToString());
		}

		public static void Posterization()
		{
			// With 2 levels, each channel snaps to 0 or 255: 100 and 30 fall to 0, and 200 rises
			// to 255.
			Near(Color.FromArgb(0, 255, 0), CoreTests.Pixel(Render(Color.FromArgb(100, 200, 30), 16, 16, "Posterization", m => Set(m, "階調", 2.0)), 32, 24));
		}

		public static void UnMultiple()
		{
			// Grey 128 must become white with alpha about 128, within a tolerance of 3.
			Near(Color.FromArgb(128, 255, 255, 255), CoreTests.Pixel(Render(Color.FromArgb(128, 128, 128), 16, 16, "UnMultiple", null), 32, 24), 3);
		}

		public static void LuminousKey()
		{
			// A threshold of 128 makes grey 128 fully transparent but leaves grey 200 opaque.
			Assert.Equal(0, CoreTests.Pixel(Render(Color.FromArgb(128, 128, 128), 16, 16, "LuminousKey", m => Set(m, "閾値", 128.0)), 32, 24).A);
			Assert.Equal(255, CoreTests.Pixel(Render(Color.FromArgb(200, 200, 200), 16, 16, "LuminousKey", m => Set(m, "閾値", 128.0)), 32, 24).A);
		}

		private static void Noisy(NBitmap frame)
		{
			// Uses Color equality against the block's first pixel, over x 24–39 and y 16–31.
			Color first = CoreTests.Pixel(frame, 24, 16);
			int differ = 0;
			for (int y = 16; y < 32; y++)
				for (int x = 24; x < 40; x++)
					if (CoreTests.Pixel(frame, x, y) != first) differ++;
			// More than 64 of the block's 256 pixels, a quarter, must differ.
			Assert.True(differ > 64, differ + " pixels differ");
		}

		public static void Grain()
		{
			Noisy(Render(Color.FromArgb(128, 128, 128), 16, 16, "Grain", m => Set(m, "ノイズ量", 50.0)));
		}

		public static void GrainHLS()
		{
			Noisy(Render(Color.FromArgb(128, 64, 64), 16, 16, "GrainHLS", m => Set(m, "明度", 50.0)));
		}
	}
}
