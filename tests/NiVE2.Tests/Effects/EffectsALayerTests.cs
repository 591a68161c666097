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
	/// An item with a still transparent image and a loud square wave as its sound.
	/// </summary>
	public class ToneInput : ColorImageInput
	{
		public ToneInput() : base(Color.Transparent, new Size(64, 48)) { }

		public override bool HaveAudio
		{
			get { return true; }
		}

		public override double Length
		{
			get { return 2; }
		}

		public override byte[] GetAudio(double time, int length, IComposition composition)
		{
			var audio = new byte[length * 4];
			for (int i = 0; i < length; i++)
			{
				short v = (short)(i / 40 % 2 == 0 ? 20000 : -20000);
				for (int c = 0; c < 4; c += 2)
				{
					audio[i * 4 + c] = (byte)v;
					audio[i * 4 + c + 1] = (byte)(v >> 8);
				}
			}
			return audio;
		}
	}

	/// <summary>
	/// Effects that read another layer of the same composition, chosen by its item code.
	/// </summary>
	public class EffectsALayerTests
	{
		private static ICompositionProperty comp;

		/// <summary>
		/// A hidden source layer, then the effect on a layer white on the left half and black on
		/// the right, with the source chosen in the effect's layer property.
		/// </summary>
		private static IEffectProperty WithSource(string effect, string layerProperty, InputChild source)
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			ILayerProperty map = Fx.Layer(project, comp, source);
			map.EnableVideo = false;
			IEffectProperty fx = Fx.Add(Fx.Halves(project, comp), effect);
			Fx.Set(fx, layerProperty, map.ItemCode);
			return fx;
		}

		private static DrawnInput Drawn(Action<Graphics> draw)
		{
			return new DrawnInput(new Size(64, 48), draw);
		}

		private static int WhiteInRow(int y, double time = 0.5)
		{
			NBitmap image = comp.RenderingImage(time);
			return Enumerable.Range(0, 64).Count(x => CoreTests.Pixel(image, x, y).R > 128);
		}

		[Fact] public void CombineBlurBlursWhereTheOtherLayerIsBright() { InProgram.Run(GetType(), nameof(CombineBlur)); }
		public static void CombineBlur()
		{
			Fx.Set(WithSource("CombineBlur", "ブラーレイヤー", Drawn(g => { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 0, 0, 64, 24); })), "最大ブラー", 3.0);
			NBitmap image = comp.RenderingImage(0.5);
			Assert.InRange(CoreTests.Pixel(image, 31, 10).R, 1, 254);
			Assert.Equal(255, CoreTests.Pixel(image, 31, 40).R);
		}

		[Fact] public void DisplacementMapMovesPixelsByTheOtherLayer() { InProgram.Run(GetType(), nameof(DisplacementMap)); }
		public static void DisplacementMap()
		{
			Fx.Set(WithSource("DisplacementMap", "マップレイヤー", new ColorImageInput(Color.White, new Size(64, 48))), "垂直置き換えに使用", 9);
			int moved = WhiteInRow(24);
			Assert.NotEqual(32, moved);
			// The map trimmed to start at 1 s, the effect's layer starting at 1 s: at 1.5 s the map is read at 1.5 s, white.
			ILayerProperty[] layers = comp.GetLayerProperty();
			layers[0].InPoint = 1;
			layers[1].Position = 1;
			Assert.Equal(moved, WhiteInRow(24, 1.5));
		}

		[Fact] public void CardDanceMovesCardsByTheGradientLayer() { InProgram.Run(GetType(), nameof(CardDance)); }
		public static void CardDance()
		{
			IEffectProperty fx = WithSource("CardDance", "グラデーションレイヤー1", new ColorImageInput(Color.White, new Size(64, 48)));
			Assert.Equal(32, WhiteInRow(24));
			Fx.Set(fx, "X位置ソース", 1);
			Assert.NotEqual(32, WhiteInRow(24));
		}

		[Fact] public void AudioWaveFormDrawsTheOtherLayersSound() { InProgram.Run(GetType(), nameof(AudioWaveForm)); }
		public static void AudioWaveForm()
		{
			var project = new Project();
			comp = CoreTests.NewComposition(project);
			ILayerProperty tone = Fx.Layer(project, comp, new ToneInput());
			ILayerProperty layer = Fx.Layer(project, comp, new ColorImageInput(Color.Black, new Size(64, 48)));
			IEffectProperty fx = Fx.Add(layer, "AudioWaveForm");
			Fx.Set(fx, "オーディオレイヤー", tone.ItemCode);
			Fx.Set(fx, "最大高さ", 10.0);
			NBitmap image = comp.RenderingImage(0.5);
			Assert.Contains(Enumerable.Range(0, 64 * 48), i => Math.Abs(i / 64 - 24) > 4 && CoreTests.Pixel(image, i % 64, i / 64).G > 200);
			Assert.DoesNotContain(Enumerable.Range(0, 64 * 12), i => CoreTests.Pixel(image, i % 64, i / 64).G > 0);
			// The sound ends at 1 s; the effect's layer starting at 1 s draws at 1.5 s the silence of 1.5 s, a flat line.
			tone.OutPoint = 1;
			layer.Position = 1;
			image = comp.RenderingImage(1.5);
			Assert.Contains(Enumerable.Range(0, 64), x => CoreTests.Pixel(image, x, 24).G > 200);
			Assert.DoesNotContain(Enumerable.Range(0, 64 * 48), i => Math.Abs(i / 64 - 24) > 4 && CoreTests.Pixel(image, i % 64, i / 64).G > 200);
		}
	}
}
