/*
 * Scales each colour channel and the alpha of the pixels inside the region of interest by its own
 * percentage, in place on the given bitmap. GetDefaultProperty and GetControl pair four numeric
 * properties with editors of the same names. ProcessingImage reads those properties by name, turns
 * them into factors and walks the region row by row, on several threads when the host's threading
 * helper allows it.
 */
using System;

namespace NiVE2.PresetPlugin.Effect
{
	using Plugin.Interface;
	using Plugin.Property;
	using Plugin.Controls;
	using Drawing;
	using NiVE2.Utils;
	using NiVE2.Utils.Threading;
	using PresetPlugin.Utils;

	public class ChannelVolume : EffectBase
	{
		public override string PluginName
		{
			get { return "チャンネルボリューム"; }
		}

		public override string Author
		{
			get { return "Hoge"; }
		}

		public override string InfoLink
		{
			get { return ""; }
		}

		public override string Description
		{
			get { return "イメージの各チャンネルの値を調整します。"; }
		}

		public override string Category
		{
			get { return "色調補正"; }
		}

		public override bool IsAudioEffect
		{
			get { return false; }
		}

		public override bool IsVideoEffect
		{
			get { return true; }
		}

		public override void Initialize(ILayer layer)
		{
		}

		public override object SaveInnerData()
		{
			return null;
		}

		public override void LoadInnerData(object data)
		{
		}

		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]
			{
				new NumberProperty("赤", 100, 200, 0),
				new NumberProperty("緑", 100, 200, 0),
				new NumberProperty("青", 100, 200, 0),
				new NumberProperty("アルファ", 100, 200, 0),
			};
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]
			{
				new NumberPropertyEditControl("赤", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("緑", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("青", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("アルファ", 1, NumberPropertyEditControlType.Double)
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			// Percent values become factors: 100 gives 1.0, which means no change. 150 gives 1.5,
			// so a channel value of 100 becomes 150 before CastToByte turns it back into a byte.
			float r = ((NumberProperty)property["赤"]).SingleValue * 0.01f, g = ((NumberProperty)property["緑"]).SingleValue * 0.01f, 
				b = ((NumberProperty)property["青"]).SingleValue * 0.01f, a = ((NumberProperty)property["アルファ"]).SingleValue * 0.01f;
			// When all four factors are exactly 1, the bitmap is returned untouched and a full
			// pass over the pixels is skipped.
			if (r != 1 || g != 1 || b != 1 || a != 1)
			{
				// Right and Bottom serve as exclusive ends for the loops, and iw is the row width
				// in pixels used to find where each row starts.
				int x = roi.Interest.Left, y = roi.Interest.Top, w = roi.Interest.Right, h = roi.Interest.Bottom, iw = image.Width;
				byte[] data = image.GetData();

				Action<int> act = null;
				if (Parallel.CanMultiThreading)
				{
					int top = y, bottom = h;
					if (act == null)
					{
						act = (int cy) =>
						{
							// Pixels are four bytes each, so the offset is (row * width + column)
							// * 4; for width 640, row 2 and column 10 that is 5160. Bytes run
							// blue, green, red, alpha, which is why data[cp] is scaled by b.
							for (int cx = x, cp = (cy * iw + x) << 2; cx < w; ++cx, cp += 4)
							{
								data[cp] = (data[cp] * b).CastToByte();
								data[cp + 1] = (data[cp + 1] * g).CastToByte();
								data[cp + 2] = (data[cp + 2] * r).CastToByte();
								data[cp + 3] = (data[cp + 3] * a).CastToByte();
							}
						};
					}
					// Each row writes only its own byte range, so rows can run concurrently
					// without locking.
					Parallel.For(top, bottom, act);
				}
				else
				{
					for (int cy = y; cy < h; ++cy)
					{
						for (int cx = x, cp = (cy * iw + x) << 2; cx < w; ++cx, cp += 4)
						{
							data[cp] = (data[cp] * b).CastToByte();
							data[cp + 1] = (data[cp + 1] * g).CastToByte();
							data[cp + 2] = (data[cp + 2] * r).CastToByte();
							data[cp + 3] = (data[cp + 3] * a).CastToByte();
						}
					}
				}
			}
			return image;
		}

		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			throw new NotSupportedException();
		}

		public override void Dispose()
		{
		}
	}
}
