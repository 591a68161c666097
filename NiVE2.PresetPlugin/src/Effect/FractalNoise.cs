/*
 * Generates a grayscale fractal-noise image over the region of interest and blends it onto the
 * input frame. ProcessingImage reads the properties declared in GetDefaultProperty by name and
 * packs the noise parameters into a FractalNoisePropertyData. It compares them with the parameters
 * of the last generated image, and on a match with a live cache entry it copies the cached bitmap
 * instead of regenerating. Initialize must run first, because it creates the cache and stored
 * parameters and keeps the layer whose ResolutionRate feeds the sampling step. Opacity and blend
 * mode are applied after the cache step, so changing only those reuses the cached noise.
 */
using System;
using System.Drawing;
using System.Threading;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect {
	public class FractalNoise : EffectBase {
		/// <summary>
		/// Holds the last generated noise bitmap, at full alpha, at index 0. ProcessingImage clears
		/// it before adding a new entry.
		/// </summary>
		private CacheDataList cache;
		/// <summary>
		/// Parameters the cached bitmap was made with. They are compared against freshly read
		/// values to decide whether the cache can be reused.
		/// </summary>
		private FractalNoisePropertyData propertyData;
		private ILayer l;
		public override String PluginName{
			get {
				return "フラクタルノイズ";
			}
		}
		public override String Author{
			get {
				return "Example Author";
			}
		}
		public override String InfoLink{
			get {
				return "";
			}
		}
		public override String Description{
			get {
				return "フラクタルノイズを生成します。";
			}
		}
		public override String Category{
			get {
				return "ノイズ";
			}
		}
		public override Boolean IsAudioEffect{
			get{
				return false;
			}
		}
		public override Boolean IsVideoEffect{
			get{
				return true;
			}
		}

		public override void Initialize(ILayer layer){
			this.l = layer;
			this.cache = new CacheDataList();
			this.propertyData = new FractalNoisePropertyData();
		}

		/// <summary>
		/// No inner state is saved, so LoadInnerData has nothing to restore. The next
		/// ProcessingImage call regenerates the noise.
		/// </summary>
		public override Object SaveInnerData(){
			return null;
		}
		public override void LoadInnerData(Object data){
		}

		/// <summary>
		/// These names are the keys that ProcessingImage looks up and GetControl binds to, so a
		/// rename must be made in all three places. The numbers after each name read as default,
		/// upper bound and lower bound; for example, 複雑度 defaults to 6 within 1 to 20.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty(){
			return new PropertyBase[]{
				new SelectableProperty(
					"フラクタルの種類",
					0,
					new String[]{
						"基本",
						"タービュレント",
						"ストリング",
						"Sin"
					}
				),
				new NumberProperty(
					"複雑度",
					6,
					20,
					1
				),
				new VertexProperty(
					"スケール",
					new SizeF(100, 100),
					Single.MaxValue,
					1
				),
				new VertexProperty(
					"位置",
					new PointF(0, 0),
					Single.MaxValue,
					Single.MinValue
				),
				new RadianProperty(
					"展開",
					0,
					0
				),
				new NumberProperty(
					"振幅調整",
					0.5,
					2,
					0.001
				),
				new NumberProperty(
					"閾値",
					0,
					255,
					0
				),
				new SelectableProperty(
					"ブレンド",
					0,
					Util.BlendMode
				),
				new NumberProperty(
					"不透明度",
					100,
					100,
					0
				),
				new NumberProperty(
					"ランダムシード",
					0,
					Int32.MaxValue,
					Int32.MinValue
				)
			};
		}

		/// <summary>
		/// One edit control per property, in the same order and under the same names. 複雑度 and
		/// ランダムシード are edited as Int, the rest as Double.
		/// </summary>
		public override PropertyEditControlBase[] GetControl(){
			return new PropertyEditControlBase[]{
				new SelectablePropertyEditControl(
					"フラクタルの種類"
				),
				new NumberPropertyEditControl(
					"複雑度",
					1,
					NumberPropertyEditControlType.Int
				),
				new VertexPropertyEditControl(
					"スケール",
					1,
					VertexPropertyEditControlType.PointFOrSizeF
				),
				new VertexPropertyEditControl(
					"位置",
					1,
					VertexPropertyEditControlType.PointFOrSizeF
				),
				new RadianPropertyEditControl(
					"展開"
				),
				new NumberPropertyEditControl(
					"振幅調整",
					0.01,
					NumberPropertyEditControlType.Double
				),
				new NumberPropertyEditControl(
					"閾値",
					1,
					NumberPropertyEditControlType.Double
				),
				new SelectablePropertyEditControl(
					"ブレンド"
				),
				new NumberPropertyEditControl(
					"不透明度",
					1,
					NumberPropertyEditControlType.Double
				),
				new NumberPropertyEditControl(
					"ランダムシード",
					1,
					NumberPropertyEditControlType.Int
				)
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<String, PropertyBase> property, Double time){
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<String, PropertyBase> property, Roi roi, Double time){
			// Opacity is a percentage scaled to 0..255, so 100 gives 255. A value of 0, like an
			// empty interest area, skips all drawing below.
			var opacity = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
			if (opacity > 0 && roi.InterestWidth * roi.InterestHeight > 0){
				var fp = new FractalNoisePropertyData();
				fp.Amplitude = ((NumberProperty)property["振幅調整"]).DoubleValue;
				fp.Angle = ((RadianProperty)property["展開"]).ToAngle();
				fp.FractalType = ((SelectableProperty)property["フラクタルの種類"]).Selected;
				// Scale is a percentage, inverted into a sampling factor: 100 gives 1, 200 gives
				// 0.5 and 50 gives 2.
				fp.FractalWidth = 100 / ((VertexProperty)property["スケール"]).VertexValue.X;
				fp.FractalHeight = 100 / ((VertexProperty)property["スケール"]).VertexValue.Y;
				fp.ImageSize = new Size(roi.InterestWidth, roi.InterestHeight);
				fp.FractalX = ((VertexProperty)property["位置"]).VertexValue.X;
				fp.FractalY = ((VertexProperty)property["位置"]).VertexValue.Y;
				fp.Octave = ((NumberProperty)property["複雑度"]).Int32Value;
				fp.Seed = ((NumberProperty)property["ランダムシード"]).Int32Value;
				fp.Threshold = ((NumberProperty)property["閾値"]).DoubleValue;
				NBitmap image2 = null;
				// Regenerates when there is no cache entry, when any noise parameter changed, or
				// when the cached entry is no longer alive. Opacity and blend mode are not part of
				// fp, so they never force this.
				if (this.cache.Count <= 0 || !this.propertyData.Equals(fp) || !this.cache.CheckAlive(0)){
					// With an unchanged seed, the previous Noise object is carried into the new
					// parameters so that it is reused.
					if (this.propertyData.Seed == fp.Seed){
						fp.Noise = this.propertyData.Noise;
					}
					this.cache.ClearCache(true);
					// The third argument is ceil(log2(longest image side / ResolutionRate))
					// divided by the longest side. For example, a 1920 px side at rate 1 gives
					// ceil(10.9) = 11, so the value is 11/1920. The last two arguments offset
					// sampling to the interest area's position inside the image.
					var data = fp.GetFractalNoise(
						roi.InterestWidth,
						roi.InterestHeight,
						(Double)Util.Ceiling(
							Math.Log(
								Util.Max(
									roi.ImageWidth,
									roi.ImageHeight
								) / this.l.ResolutionRate,
								2
							)
						) / Util.Max(
							roi.ImageWidth,
							roi.ImageHeight
						),
						roi.InterestX - roi.ImageX,
						roi.InterestY - roi.ImageY
					);
					var max = -(Double)Single.MaxValue;
					var min = (Double)Single.MaxValue;
					for (var i = 0;i < data.Length;i++){
						max = Util.Max(max, data[i]);
						min = Util.Min(min, data[i]);
					}
					// Threshold is converted into noise units as d = Threshold*(max-min)/255, and
					// the scale is recomputed so that min+d maps to 0 and max maps to 255. For
					// example, min 0, max 1 and threshold 51 give d = 0.2 and n = 318.75, so a
					// value of 0.6 becomes 127.5 before rounding.
					var n = 255 / (max - min);
					var d = fp.Threshold / n;
					n = 255 / (max - min - d);
					// Held from bitmap creation until the cached copy has been registered with
					// AddWeakCache.
					var a = new LockTemporalCache(data.Length);
					a.Lock();
					image2 = new NBitmap(roi.InterestWidth, roi.InterestHeight);
					var imageData = image2.GetData();
					if (Parallel.CanMultiThreading){
						// Steps over bytes four at a time, and j = i >> 2 is the pixel's index in
						// data. The three color bytes get the same gray value and the fourth byte
						// gets 255.
						Parallel.ForStep4(
							0,
							imageData.Length,
							i => {
								var j = i >> 2;
								var pos = Util.RoundToEvenByte((data[j] - min - d) * n);
								imageData[i] = pos;
								imageData[i + 1] = pos;
								imageData[i + 2] = pos;
								imageData[i + 3] = 255;
							}
						);
					}else{
						// Sequential form of the same fill: i walks the bytes four at a time while
						// l walks the noise samples.
						var i = 0;
						var l = 0;
						while (i < imageData.Length){
							var pos2 = Util.RoundToEvenByte((data[l] - min - d) * n);
							imageData[i] = pos2;
							imageData[i + 1] = pos2;
							imageData[i + 2] = pos2;
							imageData[i + 3] = 255;
							i += 4;
							l++;
						}
					}
					// The copy, not image2, goes into the cache, because image2 is changed for
					// opacity below and disposed after drawing.
					CacheManager.Manager.DemandTemporalMemory(image2.DataSize);
					var cached = image2.Copy();
					CacheManager.Manager.AddWeakCache(cached, cached.DataSize);
					a.Unlock();
					this.cache.AddCache(new CacheData(cached));
					this.propertyData = fp;
				}else{
					// On a cache hit, the entry is locked while it is copied. The copy is what
					// gets drawn, so the cached bitmap keeps full alpha.
					var c = cache[0];
					c.LockData();
					CacheManager.Manager.DemandTemporalMemory(c.DataSize);
					image2 = ((NBitmap)c.Data).Copy();
					c.UnlockData();
					CacheManager.Manager.AddWeakCache(image2, image2.DataSize);
				}
				// Below full opacity, only the fourth byte of each pixel is overwritten with the
				// opacity value; the gray bytes are left as they are.
				if (opacity < 255){
					var width = image2.Width;
					var imageData = image2.GetData();
					if (Parallel.CanMultiThreading){
						Parallel.For(
							0,
							image2.Height,
							h => {
								var i = 0;
								// Byte offset of row h's first alpha byte, (h*width)*4 + 3, since
								// the shift binds more loosely than the multiply.
								var j = (h * width << 2) + 3;
								while (i < width){
									imageData[j] = opacity;
									i++;
									j += 4;
								}
							}
						);
					}else{
						// Single-threaded form: j is not reset per row, because the rows lie back
						// to back in the data.
						var w = image2.Height;
						var i = 0;
						var j = 3;
						while (i < w){
							var l = 0;
							while (l < width){
								imageData[j] = opacity;
								l++;
								j += 4;
							}
							i++;
						}
					}
				}
				// Blends the noise into the input frame in place, clipped to the interest
				// rectangle, using the selected blend mode.
				var g = new BlendableGraphics(image){
					BlendMethod = ((SelectableProperty)property["ブレンド"]).Selected,
					Interpolation = false,
					Clip = roi.Interest
				};
				g.DrawImage(image2, new PointF(roi.InterestX, roi.InterestY));
				// image2 is a working copy in both branches, so disposing it leaves the cache
				// intact.
				image2.Dispose();
			}
			return image;
		}

		public override Byte[] ProcessingAudio(Byte[] audio, ReadOnlyDictionary<String, PropertyBase>[] property, Double time){
			return audio;
		}

		public override void Dispose(){
			if (this.cache != null){
				this.cache.Dispose();
			}
		}
	}
}
