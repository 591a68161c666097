/*
 * A video effect that blends another layer of the same composition over this layer's image.
 * Initialize stores the layer. GetControl uses that layer's composition, and ProcessingImage uses
 * the layer to fetch the chosen layer's frame at the matching composition time. If that frame
 * differs in size, it is first redrawn onto a new bitmap of the image's size, either stretched or
 * centred, so both byte arrays share one row width. The chosen blend method then writes each pixel
 * of the region of interest into the image in place. The overlay's alpha is scaled by the rate,
 * and its colours are optionally inverted.
 */
using System;

using System.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect {
	[UseLayer]
	public class LayerBlend : EffectBase {
		/// <summary>
		/// Set only by Initialize and read by GetControl and ProcessingImage, so Initialize must
		/// run before either of them.
		/// </summary>
		private ILayer l;

		public override string PluginName { get { return "ブレンド"; } }

		public override string Author { get { return "taro"; } }

		public override string InfoLink { get { return ""; } }

		public override string Description { get { return "レイヤー同士を指定したブレンドモードでブレンドします。"; } }

		public override string Category { get { return "チャンネル"; } }

		public override bool IsAudioEffect { get { return false; } }

		public override bool IsVideoEffect { get { return true; } }

		public override void Initialize(ILayer layer) { l = layer; }

		public override object SaveInnerData() { return null; }

		public override void LoadInnerData(object data) { }

		public override PropertyBase[] GetDefaultProperty() {
			// ProcessingImage looks each property up by the same name its matching control in
			// GetControl uses, so names here and there must stay in step.
			return new PropertyBase[] {
				new LayerSelectableProperty("重ねるレイヤー", -1),
				new SelectableProperty("サイズが異なる場合", 0, "フィットさせる", "中心に合わせる"),
				new SelectableProperty("ブレンド", 0, Util.BlendMode),
				new NumberProperty("ブレンド率", 100, 100, 0),
				new BooleanProperty("重ねるレイヤーの色を反転する", false)
			};
		}

		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[] {
				new LayerSelectablePropertyEditControl("重ねるレイヤー",l.Composition,true,false,true,false),
				new SelectablePropertyEditControl("サイズが異なる場合"),
				new SelectablePropertyEditControl("ブレンド"),
				new NumberPropertyEditControl("ブレンド率",1,NumberPropertyEditControlType.Double),
				new BooleanPropertyEditControl("重ねるレイヤーの色を反転する")
			};
		}

		/// <summary>
		/// The region passes through unchanged, so the blend covers exactly the requested area.
		/// </summary>
		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
			// Converts percent to a factor: a rate of 50 gives 0.5, which later scales each
			// overlay alpha byte.
			float opa = ((NumberProperty)property["ブレンド率"]).SingleValue * 0.01f;
			int code = ((LayerSelectableProperty)property["重ねるレイヤー"]).ItemCode;
			NBitmap sImage = Util.GetSourceImage(this.l.Composition, code, this.l.ToWorldTime(time));
			// When no source image comes back, the input is returned untouched.
			if (sImage != null) {
				if (sImage.Width != image.Width || sImage.Height != image.Height) {
					CacheManager.Manager.DemandTemporalMemory(image.DataSize);
					NBitmap im = new NBitmap(image.Width, image.Height);
					CacheManager.Manager.AddWeakCache(im, im.DataSize);
					BlendableGraphics g = new BlendableGraphics(im);
					if (((SelectableProperty)property["サイズが異なる場合"]).Selected == 0) {
						Matrix3D m = new Matrix3D();
						// Stretches to fill: a 320x240 overlay on a 640x480 image gets a scale of
						// 2 on both axes.
						m.Scale((float)image.Width / sImage.Width, (float)image.Height / sImage.Height);
						g.Transform = m;
						g.DrawImage(sImage, new PointF());
					} else {
						// Centres without scaling: the same overlay lands at offset (160, 120). A
						// larger overlay gets negative offsets and is cropped.
						g.DrawImage(sImage, new PointF((image.Width - sImage.Width) * 0.5f, (image.Height - sImage.Height) * 0.5f));
					}
					// The fetched bitmap is replaced by the resized copy, so the single Dispose
					// near the end frees whichever bitmap is current.
					sImage.Dispose();
					sImage = im;
				}
				// Despite their names, width and height hold the Right and Bottom edges, used as
				// exclusive loop ends.
				int left = roi.Interest.Left, top = roi.Interest.Top, width = roi.Interest.Right, height = roi.Interest.Bottom;
				int imageWidth = image.Width;
				byte[] data = image.GetData();
				byte[] sdata = sImage.GetData();
				BlendMethod method = Util.GetBlendMethod(((SelectableProperty)property["ブレンド"]).Selected);
				if (((BooleanProperty)property["重ねるレイヤーの色を反転する"]).Boolean) {
					if (Parallel.CanMultiThreading) {
						Parallel.For(top, height, delegate(int i) {
							// c is the byte offset of pixel (j, i) at four bytes per pixel. The
							// same offset indexes both arrays because sImage now has the image's
							// width.
							for (int j = left, c = (i * imageWidth + left) << 2; j < width; j++, c += 4) {
								// Colour bytes are inverted as 255 minus the value, while alpha is
								// not inverted and is only scaled by opa: alpha 200 at opa 0.5
								// reaches the method as 100.
								method(data,
									(byte)(255 - sdata[c + 2]),
									(byte)(255 - sdata[c + 1]),
									(byte)(255 - sdata[c]),
									Util.RoundToEvenByte(sdata[c + 3] * opa),
									c
								);
							}
						});
					} else {
						// Same work on one thread. Each row writes only its own bytes of data,
						// which lets the branch above split rows across threads.
						for (int i = top; i < height; i++) {
							for (int j = left, c = (i * imageWidth + left) << 2; j < width; j++, c += 4) {
								method(data,
									(byte)(255 - sdata[c + 2]),
									(byte)(255 - sdata[c + 1]),
									(byte)(255 - sdata[c]),
									Util.RoundToEvenByte(sdata[c + 3] * opa),
									c
								);
							}
						}
					}
				} else {
					if (Parallel.CanMultiThreading) {
						Parallel.For(top, height, delegate(int i) {
							for (int j = left, c = (i * imageWidth + left) << 2; j < width; j++, c += 4) {
								method(data,
									sdata[c + 2],
									sdata[c + 1],
									sdata[c],
									Util.RoundToEvenByte(sdata[c + 3] * opa),
									c
								);
							}
						});
					} else {
						for (int i = top; i < height; i++) {
							for (int j = left, c = (i * imageWidth + left) << 2; j < width; j++, c += 4) {
								method(data,
									sdata[c + 2],
									sdata[c + 1],
									sdata[c],
									Util.RoundToEvenByte(sdata[c + 3] * opa),
									c
								);
							}
						}
					}
				}
				// The image itself was modified in place and is what gets returned.
				sImage.Dispose();
			}
			return image;
		}

		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
			throw new NotImplementedException();
		}

		public override void Dispose() { }
	}
}
