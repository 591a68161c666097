/*
 * A video effect with no properties that turns dark pixels transparent. Within the region of
 * interest, it rescales each pixel's colour so the brightest channel reaches 255, then sets alpha
 * from that brightest channel, writing back into the image in place. Rows run in parallel when
 * Parallel allows it and sequentially otherwise, with the same per-pixel steps on both paths.
 */
using System;

using NiVE2.Plugin.Interface;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Plugin;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect {
	public class UnMultiple : EffectBase {
		public override string PluginName { get { return "UnMultiple"; } }

		public override string Author { get { return "taro"; } }

		public override string InfoLink { get { return ""; } }

		public override string Description { get { return "イメージの黒い部分を透明化します。"; } }

		public override string Category { get { return "チャンネル"; } }

		public override bool IsAudioEffect { get { return false; } }

		public override bool IsVideoEffect { get { return true; } }

		public override void Initialize(ILayer layer) { }

		public override object SaveInnerData() { return null; }

		public override void LoadInnerData(object data) { }

		public override PropertyBase[] GetDefaultProperty() {
			return new PropertyBase[] {};
		}

		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[] { };
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
			// bottom and width hold the exclusive Bottom and Right edges of the region.
			int left = roi.Interest.Left, bottom = roi.Interest.Bottom, width = roi.Interest.Right;
			int imageWidtth = image.Width;
			byte[] data = image.GetData();
			if (Parallel.CanMultiThreading) {
				int top = roi.Interest.Top, to = bottom;
				Parallel.For(top, to,
				delegate(int i) {
					// Declared inside the delegate so each row's thread works on its own copies.
					byte b, g, r, a;
					float max, rb, rg, rr;
					// offset is the byte index of pixel (j, i) at four bytes per pixel, read in
					// the order b, g, r, a.
					for (int j = left, offset = (i * imageWidtth + left) << 2; j < width; j++, offset += 4) {
						b = data[offset];
						g = data[offset + 1];
						r = data[offset + 2];
						a = data[offset + 3];
						// Partly transparent pixels are first premultiplied by alpha with a shift
						// by 8, so b 200 at alpha 128 becomes 100. Fully opaque pixels skip this
						// step.
						if (a < 255) {
							b = (byte)((b * a) >> 8);
							g = (byte)((g * a) >> 8);
							r = (byte)((r * a) >> 8);
						}
						// This is the scale that lifts the largest channel to 255. When all three
						// channels are 0, the division gives positive infinity.
						max = 255f / Util.Max(b, Util.Max(g, r));
						if (!float.IsPositiveInfinity(max)) {
							rb = b * max;
							rg = g * max;
							rr = r * max;
							data[offset] = Util.CastToByte(rb);
							data[offset + 1] = Util.CastToByte(rg);
							data[offset + 2] = Util.CastToByte(rr);
							// Alpha comes out as about 256/255 of the largest channel: grey
							// 100,100,100 scales to 255 and gets alpha 25600/255, about 100.
							// Dividing by the first nonzero scaled channel avoids a zero divisor.
							// The rr branch is reached only when b and g are 0, so r is then the
							// nonzero maximum.
							if (rb != 0) data[offset + 3] = Util.CastToByte((b << 8) / rb);
							else if (rg != 0) data[offset + 3] = Util.CastToByte((g << 8) / rg);
							else data[offset + 3] = Util.CastToByte((r << 8) / rr);
						} else {
							// Pure black becomes fully transparent, and its colour bytes are left
							// as they were.
							data[offset + 3] = 0;
						}
					}
				});
			} else {
				byte b, g, r, a;
				float max, rb, rg, rr;
				// Sequential path, with the same per-pixel steps as the parallel delegate.
				for (int i = roi.Interest.Top; i < bottom; i++) {
					for (int j = left, offset = (i * imageWidtth + left) << 2; j < width; j++, offset += 4) {
						b = data[offset];
						g = data[offset + 1];
						r = data[offset + 2];
						a = data[offset + 3];
						if (a < 255) {
							b = (byte)((b * a) >> 8);
							g = (byte)((g * a) >> 8);
							r = (byte)((r * a) >> 8);
						}
						max = 255f / Util.Max(b, Util.Max(g, r));
						if (!float.IsPositiveInfinity(max)) {
							rb = b * max;
							rg = g * max;
							rr = r * max;
							data[offset] = Util.CastToByte(rb);
							data[offset + 1] = Util.CastToByte(rg);
							data[offset + 2] = Util.CastToByte(rr);
							if (rb != 0) data[offset + 3] = Util.CastToByte((b << 8) / rb);
							else if (rg != 0) data[offset + 3] = Util.CastToByte((g << 8) / rg);
							else data[offset + 3] = Util.CastToByte((r << 8) / rr);
						} else {
							data[offset + 3] = 0;
						}
					}
				}
			}
			return image;
		}

		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
			throw new NotImplementedException();
		}

		public override void Dispose(){}
	}
}
