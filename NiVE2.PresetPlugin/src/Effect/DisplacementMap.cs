/*
 * Implements a video-only displacement-map effect: for each pixel inside the region of interest it
 * reads one channel value from a map layer's image at the same position, scales it by a maximum
 * displacement, and copies the input pixel found at the shifted location. Initialize stores the
 * host layer, which GetControl and ProcessingImage both rely on, so it must run first.
 * GetDefaultProperty and GetControl declare the same property names that ProcessingImage looks up
 * by string. The map image is first brought to the input's size, then one of four per-row kernels
 * (wrapping or not, bilinear or truncated) runs, in parallel when the host allows it.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect {
	[UseLayer]
	public class DisplacementMap : EffectBase {
		/// <summary>
		/// Layer passed to Initialize; it supplies the composition, resolution rate and time
		/// mapping used later.
		/// </summary>
		private ILayer l;

		public override string PluginName { get { return "ディスプレイスメントマップ"; } }
		public override string Author { get { return "Example Author"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description { get { return "他のレイヤーを参照し、ピクセルを移動します。"; } }
		public override string Category { get { return "ディストーション"; } }
		public override bool IsAudioEffect { get { return false; } }
		public override bool IsVideoEffect { get { return true; } }

		public override void Initialize(ILayer layer) {
			this.l = layer;
		}

		/// <summary>
		/// Nothing beyond the properties is persisted, and LoadInnerData ignores whatever it
		/// receives.
		/// </summary>
		public override object SaveInnerData() {
			return null;
		}

		public override void LoadInnerData(object data) {}

		/// <summary>
		/// These names are the keys that GetControl and ProcessingImage use, so renaming one
		/// without the others breaks the dictionary lookups. The two channel selections index into
		/// ChannelData.UseChannel, and for the size option index 0 means stretch while any other
		/// index means centre.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty() {
			return new PropertyBase[] {
				new LayerSelectableProperty("マップレイヤー"),
				new SelectableProperty("水平置き換えに使用", 0, ChannelData.UseChannel),
				new NumberProperty("最大水平置き換え", 5d, float.MaxValue, float.MinValue),
				new SelectableProperty("垂直置き換えに使用", 0, ChannelData.UseChannel),
				new NumberProperty("最大垂直置き換え", 5d, float.MaxValue, float.MinValue),
				new SelectableProperty("サイズが異なる場合", 0, "フィットさせる", "中心に合わせる"),
				new BooleanProperty("エッジをループさせる", false),
				new BooleanProperty("補間", true),
			};
		}

		/// <summary>
		/// Reads l.Composition, so Initialize must already have been called with a layer.
		/// </summary>
		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[] {
				new LayerSelectablePropertyEditControl("マップレイヤー", l.Composition, true, false, true, false),
				new SelectablePropertyEditControl("水平置き換えに使用"),
				new NumberPropertyEditControl("最大水平置き換え", 1d, NumberPropertyEditControlType.Double),
				new SelectablePropertyEditControl("垂直置き換えに使用"),
				new NumberPropertyEditControl("最大垂直置き換え", 1d, NumberPropertyEditControlType.Double),
				new SelectablePropertyEditControl("サイズが異なる場合"),
				new BooleanPropertyEditControl("エッジをループさせる"),
				new BooleanPropertyEditControl("補間"),
			};
		}

		/// <summary>
		/// The region of interest is passed back unchanged; ProcessingImage itself copies pixels
		/// outside it verbatim.
		/// </summary>
		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
			// Displacement limits are multiplied by the layer's resolution rate, e.g. a limit of 5
			// at a rate of 0.5 becomes 2.5 pixels.
			float mx = ((NumberProperty)property["最大水平置き換え"]).SingleValue * (float)l.ResolutionRate;
			float my = ((NumberProperty)property["最大垂直置き換え"]).SingleValue * (float)l.ResolutionRate;
			// Early exits return the input bitmap itself rather than a copy, and dispose nothing.
			if (mx == 0 && my == 0) return image;
			if (roi.InterestWidth <= 0 || roi.InterestHeight <= 0) return image;

			// Fetches the map layer's frame at the composition time matching this layer's time;
			// with no map the input is returned unchanged.
			NBitmap src = Util.GetSourceImage(l.Composition, ((LayerSelectableProperty)property["マップレイヤー"]).ItemCode, l.ToWorldTime(time));
			if (src == null) {
				return image;
			}

			// The kernels index the map with the same byte offset as the input pixel, so the map
			// must have exactly the input's dimensions; otherwise it is redrawn into a new bitmap
			// of the input size.
			if ((src.Width != image.Width || src.Height != image.Height)) {
				CacheManager.Manager.DemandTemporalMemory(image.DataSize);
				NBitmap tmp = new NBitmap(image.Width, image.Height);
				CacheManager.Manager.AddWeakCache(tmp, tmp.DataSize);
				BlendableGraphics g = new BlendableGraphics(tmp);
				// Selection 0 stretches the map on each axis: a 100x50 map under a 200x200 input
				// is scaled by (2, 4). Otherwise it is drawn unscaled and centred, so the same map
				// lands at offset (50, 75).
				if (((SelectableProperty)property["サイズが異なる場合"]).Selected == 0) {
					Matrix3D mat = new Matrix3D();
					mat.Scale((float)image.Width / (float)src.Width, (float)image.Height / (float)src.Height);
					g.Transform = mat;
					g.DrawImage(src, new PointF(0, 0));
				} else {
					g.DrawImage(src, new PointF((image.Width - src.Width) * 0.5f, (image.Height - src.Height) * 0.5f));
				}
				// The original map is released once copied; from here src is the resized bitmap,
				// which the final Dispose releases.
				src.Dispose();
				src = tmp;
			}

			// Right and Bottom serve as exclusive end bounds in the loops below, even though they
			// are held in width and height.
			int x = roi.Interest.Left;
			int y = roi.Interest.Top;
			int width = roi.Interest.Right;
			int height = roi.Interest.Bottom;
			int imageWidth = image.Width;
			int imageHeight = image.Height;
			// Bytes per row at four bytes per pixel, used to copy whole rows that lie outside the
			// interest band.
			int line = imageWidth * 4;

			// Memory is requested from the cache manager before allocating, and the output is
			// registered as a weak cache entry afterwards, the same pattern as for the resized
			// map.
			CacheManager.Manager.DemandTemporalMemory(image.DataSize);
			NBitmap ret = new NBitmap(image.Width, image.Height);
			CacheManager.Manager.AddWeakCache(ret, ret.DataSize);

			byte[] data = image.GetData();
			byte[] sdata = src.GetData();
			byte[] result = ret.GetData();
			GetMapData horizon = null;
			GetMapData vertical = null;
			// Each selection picks a delegate that reads a map value from sdata at a byte offset;
			// that value times mx or my is the displacement in pixels.
			horizon = ChannelData.GetMethod(((SelectableProperty)property["水平置き換えに使用"]).Selected);
			vertical = ChannelData.GetMethod(((SelectableProperty)property["垂直置き換えに使用"]).Selected);

			// The four branches differ only in edge wrapping and interpolation. In each, rows
			// outside [y, height) and columns outside [x, width) are copied from the input as is,
			// and the other pixels are fetched from the input at (w + map * mx, h + map * my).
			if (Parallel.CanMultiThreading) {
				if (((BooleanProperty)property["エッジをループさせる"]).Boolean) {
					if (((BooleanProperty)property["補間"]).Boolean) {
						// Each iteration writes only its own row of result and only reads data and
						// sdata, so rows can run concurrently without locking.
						Parallel.For(0, imageHeight, delegate(int h) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									// Both coordinates are wrapped into the image before bilinear
									// sampling, so a displacement past one edge reads from the
									// opposite side.
									byte[] v = InterpolationMethods.Bilinear(data, new PointF(Wrap(w + horizon(sdata, pos) * mx, imageWidth), Wrap(h + vertical(sdata, pos) * my, imageHeight)), imageWidth, imageHeight);
									result[pos] = v[0];
									result[pos + 1] = v[1];
									result[pos + 2] = v[2];
									result[pos + 3] = v[3];
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						});
					} else {
						Parallel.For(0, imageHeight, delegate(int h) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									// Wrapped coordinates are truncated to whole pixels before the
									// range check and the byte-offset calculation.
									int xp = (int)Wrap(w + horizon(sdata, pos) * mx, imageWidth);
									int yp = (int)Wrap(h + vertical(sdata, pos) * my, imageHeight);
									// A pixel failing the range check is not written and keeps
									// whatever ret held when allocated.
									if (xp > -1 && xp < imageWidth && yp > -1 && yp < imageHeight) {
										// Byte offset of the source pixel: xp 3, yp 2 in a
										// 10-pixel-wide image gives (2 * 10 + 3) * 4 = 92.
										int p = (yp * imageWidth + xp) * 4;
										result[pos] = data[p];
										result[pos + 1] = data[p + 1];
										result[pos + 2] = data[p + 2];
										result[pos + 3] = data[p + 3];
									}
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						});
					}
				} else {
					if (((BooleanProperty)property["補間"]).Boolean) {
						Parallel.For(0, imageHeight, delegate(int h) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									// Without wrapping the displaced point is passed on as is, so
									// points beyond the edges are left to
									// InterpolationMethods.Bilinear.
									byte[] v = InterpolationMethods.Bilinear(data, new PointF(w + horizon(sdata, pos) * mx, h + vertical(sdata, pos) * my), imageWidth, imageHeight);
									result[pos] = v[0];
									result[pos + 1] = v[1];
									result[pos + 2] = v[2];
									result[pos + 3] = v[3];
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						});
					} else {
						Parallel.For(0, imageHeight, delegate(int h) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									// The cast truncates toward zero, so any displaced value above
									// -1 (such as -0.5) becomes 0 and still passes the check; from
									// -1.0 downward the point is outside and the output pixel is
									// not written.
									int xp = (int)(w + horizon(sdata, pos) * mx);
									int yp = (int)(h + vertical(sdata, pos) * my);
									if (xp > -1 && xp < imageWidth && yp > -1 && yp < imageHeight) {
										int p = (yp * imageWidth + xp) * 4;
										result[pos] = data[p];
										result[pos + 1] = data[p + 1];
										result[pos + 2] = data[p + 2];
										result[pos + 3] = data[p + 3];
									}
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						});
					}
				}
			} else {
				// Single-threaded path: the same four kernels as above, run row by row.
				if (((BooleanProperty)property["エッジをループさせる"]).Boolean) {
					if (((BooleanProperty)property["補間"]).Boolean) {
						for (int h = 0; h < imageHeight; h++) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									byte[] v = InterpolationMethods.Bilinear(data, new PointF(Wrap(w + horizon(sdata, pos) * mx, imageWidth), Wrap(h + vertical(sdata, pos) * my, imageHeight)), imageWidth, imageHeight);
									result[pos] = v[0];
									result[pos + 1] = v[1];
									result[pos + 2] = v[2];
									result[pos + 3] = v[3];
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						}
					} else {
						for (int h = 0; h < imageHeight; h++) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									int xp = (int)Wrap(w + horizon(sdata, pos) * mx, imageWidth);
									int yp = (int)Wrap(h + vertical(sdata, pos) * my, imageHeight);
									if (xp > -1 && xp < imageWidth && yp > -1 && yp < imageHeight) {
										int p = (yp * imageWidth + xp) * 4;
										result[pos] = data[p];
										result[pos + 1] = data[p + 1];
										result[pos + 2] = data[p + 2];
										result[pos + 3] = data[p + 3];
									}
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						}
					}
				} else {
					if (((BooleanProperty)property["補間"]).Boolean) {
						for (int h = 0; h < imageHeight; h++) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									byte[] v = InterpolationMethods.Bilinear(data, new PointF(w + horizon(sdata, pos) * mx, h + vertical(sdata, pos) * my), imageWidth, imageHeight);
									result[pos] = v[0];
									result[pos + 1] = v[1];
									result[pos + 2] = v[2];
									result[pos + 3] = v[3];
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						}
					} else {
						for (int h = 0; h < imageHeight; h++) {
							if (h >= y && h < height) {
								int pos = h * imageWidth * 4;
								for (int w = 0; w < x; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
								for (int w = x; w < width; w++) {
									int xp = (int)(w + horizon(sdata, pos) * mx);
									int yp = (int)(h + vertical(sdata, pos) * my);
									if (xp > -1 && xp < imageWidth && yp > -1 && yp < imageHeight) {
										int p = (yp * imageWidth + xp) * 4;
										result[pos] = data[p];
										result[pos + 1] = data[p + 1];
										result[pos + 2] = data[p + 2];
										result[pos + 3] = data[p + 3];
									}
									pos += 4;
								}
								for (int w = width; w < imageWidth; w++) {
									result[pos] = data[pos];
									result[pos + 1] = data[pos + 1];
									result[pos + 2] = data[pos + 2];
									result[pos + 3] = data[pos + 3];
									pos += 4;
								}
							} else {
								int pos = h * imageWidth * 4;
								Buffer.BlockCopy(data, pos, result, pos, line);
							}
						}
					}
				}
			}

			// Both the map and the input are disposed here, so the caller must not use the input
			// after this call; ret passes to the caller.
			src.Dispose();
			image.Dispose();

			return ret;
		}

		/// <summary>
		/// Video-only effect: audio is returned unchanged.
		/// </summary>
		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
			return audio;
		}

		public override void Dispose() {}

		/// <summary>
		/// Folds value into the range 0 to max using the floating-point remainder, which keeps the
		/// dividend's sign: Wrap(-3, 100) gives -3 and then 97, and Wrap(250, 100) gives 50.
		/// </summary>
		static float Wrap(float value, float max) {
			value %= max;
			if (value < 0) return max + value;
			return value;
		}
	}
}
