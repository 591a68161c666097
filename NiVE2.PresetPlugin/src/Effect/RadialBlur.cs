/*
 * Video-only effect that blurs either radially (mode 0) or rotationally (mode 1) around a center
 * point. ProcessingImage converts the center to pixels and forwards to the static
 * ProcessRadialBlur. In fast mode, that method pads the image so the center sits at its middle,
 * unwraps it to rectangular form with PolarDistortion, blurs one axis, wraps it back and crops the
 * padding off. Otherwise it calls Blur.RadialBlur or Blur.RotateBlur directly. VerticalWindBlurMT
 * is the column blur used for mode 0 in fast mode.
 */
using System;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;

using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;

using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	/// <summary>
	/// 放射状ブラー
	/// </summary>
	public unsafe class RadialBlur : EffectBase
	{
		public override string PluginName { get { return "ブラー(放射状)"; } }
		public override string Author { get { return "sample"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description
		{
			get { return "放射状、または回転状にブラーを掛けます。"; }
		}
		public override string Category { get { return "ブラー"; } }

		public override bool IsAudioEffect { get { return false; } }

		public override bool IsVideoEffect { get { return true; } }

		/// <summary>
		/// Layer set in Initialize; GetDefaultProperty and ProcessingImage both read it, so
		/// Initialize must come first.
		/// </summary>
		private ILayer l;

		public override void Initialize(ILayer layer)
		{
			l = layer;
		}

		public override object SaveInnerData()
		{
			return null;
		}
		public override void LoadInnerData(object data)
		{

		}

		/// <summary>
		/// 初期化時に呼び出される初期化されたプロパティが取得されます
		/// </summary>
		/// <returns>設定するプロパティ</returns>
		public override PropertyBase[] GetDefaultProperty()
		{
			// The default center is the middle of the time-0 image bounds in unscaled layer units,
			// found by dividing the bounds by ResolutionRate.
			var size = l.GetImageBounds(0).Size;
			size = new System.Drawing.SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));

			return new PropertyBase[] {
				new NumberProperty("範囲", 1, 100, 0),
				new VertexProperty("中心点", new System.Drawing.PointF(size.Width * 0.5f, size.Height * 0.5f), float.MaxValue, float.MinValue),
				new SelectableProperty("種類", 0, new[]{ "放射", "回転" }),
				new BooleanProperty("補間", true),
				new BooleanProperty("高速モード", false)
			};
		}
		/// <summary>
		/// プロパティの設定に必要なコントロールを取得します
		/// </summary>
		/// <returns>設定に必要なコントロール</returns>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new NumberPropertyEditControl("範囲", type: NumberPropertyEditControlType.Double),
				new VertexPropertyEditControl("中心点", type: VertexPropertyEditControlType.PointFOrSizeF),
				new SelectablePropertyEditControl("種類"),
				new BooleanPropertyEditControl("補間"),
				new BooleanPropertyEditControl("高速モード")
			};
		}

		public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		/// <summary>
		/// 映像を処理します
		/// </summary>
		/// <param name="image">元の映像</param>
		/// <param name="property">現在のプロパティの値</param>
		/// <param name="time">現在時間(秒)</param>
		/// <returns>処理後のイメージ</returns>
		public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
		{
			// The center is stored in layer units and is multiplied by ResolutionRate to get pixel
			// coordinates.
			var center = ((VertexProperty)property["中心点"]).PointFValue;

			return ProcessRadialBlur(
				image,
				roi,
				(float)(center.X * l.ResolutionRate),
				(float)(center.Y * l.ResolutionRate),
				((NumberProperty)property["範囲"]).SingleValue,
				((SelectableProperty)property["種類"]).Selected,
				((BooleanProperty)property["高速モード"]).Boolean,
				((BooleanProperty)property["補間"]).Boolean);
		}

		/// <summary>
		/// 音声を処理します
		/// </summary>
		/// <param name="audio">音声</param>
		/// <param name="property">現在のプロパティの値</param>
		/// <param name="time">現在時間(秒)</param>
		/// <returns>処理後の音声</returns>
		public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			throw new NotImplementedException();
		}

		public override void Dispose()
		{

		}

		public static NBitmap ProcessRadialBlur(NBitmap image, Roi roi, float centerX, float centerY, float zone, int mode, bool fast, bool interpolation)
		{
			// A zone of 0 or less returns the input unchanged.
			if (zone > 0)
			{
				if (fast)
				{
					// x and y are the distance from the center to the middle of the image,
					// corrected for ROI offsets and clamped to half the image size. With zero ROI
					// offsets, width 100 and centerX 30 give x = 20, saW = 40 and a 140-wide
					// padded image. The copy is drawn at 40, so the center lands at 70, the
					// middle.
					var x = Util.Max(Util.Min((float)(roi.Image.Width * 0.5 - centerX - (roi.ImageX * 0.5) + Util.Max(image.Width - roi.ImageX - roi.ImageWidth, 0) * 0.5), image.Width * 0.5f), -image.Width * 0.5f);
					var y = Util.Max(Util.Min((float)(roi.Image.Height * 0.5 - centerY - (roi.ImageY * 0.5) + Util.Max(image.Height - roi.ImageY - roi.ImageHeight, 0) * 0.5), image.Height * 0.5f), -image.Height * 0.5f);

					// Padding on each axis is twice the rounded-up offset.
					int saW = (int)(Util.Ceiling(Util.Abs(x))) * 2;
					int saH = (int)(Util.Ceiling(Util.Abs(y))) * 2;

					NBitmap temp = null, temp2;
					// temp2 receives the rectangular form and always has the padded size.
					CacheManager.Manager.DemandTemporalMemory((image.Width + saW) * (image.Height + saH) * 4);
					temp2 = new NBitmap(image.Width + saW, image.Height + saH);
					CacheManager.Manager.AddWeakCache((object)temp2, temp2.DataSize);
					// When padding is needed, the original pixels are kept in temp and the input
					// is disposed. image is then replaced by a padded blank bitmap that holds the
					// shifted copy.
					if (saW > 0 || saH > 0)
					{
						CacheManager.Manager.DemandTemporalMemory(image.DataSize);
						temp = image.Copy();
						CacheManager.Manager.AddWeakCache((object)temp, temp.DataSize);

						image.Dispose();

						CacheManager.Manager.DemandTemporalMemory(temp2.DataSize);
						image = new NBitmap(temp2.Width, temp2.Height);
						CacheManager.Manager.AddWeakCache((object)image, image.DataSize);
						new BlendableGraphics(image) { BlendMethod = 1 /* Replace */, Interpolation = interpolation }.DrawImage(temp, new System.Drawing.PointF(Util.Max(x * 2, 0), Util.Max(y * 2, 0)));
					}
					else temp = image;

					// zone is a percentage of the padded height: zone 10 on a 200-pixel-high image
					// becomes 20 pixels.
					zone *= image.Height * 0.01f;

					// Unwrap to rectangular form, then blur along y for mode 0 or along x
					// otherwise, before wrapping back.
					PolarDistortion.ToRectForBlur(image, temp2, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), interpolation);
					if (mode == 0) VerticalWindBlurMT(temp2, zone);
					else Blur.HorizonalNormalBlur(temp2, new System.Drawing.Rectangle(0, 0, temp2.Width, temp2.Height), zone);

					if (saW > 0 || saH > 0)
					{
						// With padding, the result is wrapped into the padded bitmap and drawn
						// back into the saved original at the negative shift, clipped to the ROI
						// interest. The padded bitmap is then disposed, and temp is what gets
						// returned.
						PolarDistortion.ToPolarForBlur(temp2, image, new System.Drawing.Rectangle(0, 0, temp2.Width, temp2.Height), interpolation);
						new BlendableGraphics(temp) { BlendMethod = 1 /* Replace */, Interpolation = interpolation, Clip = roi.Interest }.DrawImage(image, new System.Drawing.PointF(-Util.Max(x * 2f, 0), -Util.Max(y * 2, 0)));
						image.Dispose();
						image = temp;
					}
					else PolarDistortion.ToPolarForBlur(temp2, image, roi.Interest, interpolation);

					// temp2 is disposed on both paths.
					temp2.Dispose();
				}
				else
				{
					// The slow path clamps the center plus ROI offset into the image. The zone is
					// scaled by 0.1 for radial blur and by 0.65 for rotational blur.
					var x = Util.Max(Util.Min(centerX + roi.ImageX, image.Width), 0);
					var y = Util.Max(Util.Min(centerY + roi.ImageY, image.Height), 0);

					if (mode == 0) Blur.RadialBlur(image, roi.Interest, zone * 0.1f, new System.Drawing.PointF(x, y), interpolation);
					else Blur.RotateBlur(image, roi.Interest, zone * 0.65f, new System.Drawing.PointF(x, y), interpolation);
				}
			}
			return image;
		}

		/// <summary>
		/// Blurs each column top to bottom with an alpha-weighted running average whose window
		/// grows with the row index. A trailing edge maxy advances addz rows per row, so at row y
		/// the window spans about y * zone / height rows. For example, zone 20 on height 200 gives
		/// addz 0.9, a window of about 10 rows at y = 100 and about 20 rows at y = 199. A zone at
		/// or above the height makes addz 0, which averages everything above.
		/// </summary>
		private static void VerticalWindBlurMT(NBitmap image, float zone)
		{
			float addz = 1 - Math.Min(zone, image.Height) / image.Height;

			int width = image.Width;
			int height = image.Height;
			int i = 0;

			var data = image.GetData();
			// The temporary array starts zeroed, so pixels whose alpha sum stays at 0 or below
			// come out as all-zero bytes.
			CacheManager.Manager.DemandTemporalMemory(data.Length);
			var temp = new byte[data.Length];
			CacheManager.Manager.AddWeakCache((object)temp, temp.Length);

			if (Parallel.CanMultiThreading)
			{
				// Columns are independent; each iteration reads and writes only column w.
				int st = 0, ed = width;
				Parallel.For(st, ed,
					w =>
					{
						float sumB = 0, sumG = 0, sumR = 0, sumA = 0, cut = 0;
						// maxy starts at -addz so the first subtraction happens at y = 1, when the
						// trailing edge reaches row 0.
						float maxy = -addz;
						for (int y = 0; y < height; y++)
						{
							int id = (y * width + w) << 2;
							float ia = data[id + 3];

							sumB += data[id + 0] * ia;
							sumG += data[id + 1] * ia;
							sumR += data[id + 2] * ia;
							sumA += ia;
							cut += 1;

							if (maxy >= 0)
							{
								// j is 1 when the span from maxy to maxy + addz reaches the next
								// whole row. The removed weight is then split: row floor(maxy)
								// loses 1 minus its fractional part, and the next row loses the
								// rest of addz.
								int j = (int)(maxy + addz) - (int)maxy;
								if (j == 1)
								{
									float sup = 1.0f - (maxy - (int)maxy);
									id = ((int)maxy * width + w) << 2;
									ia = data[id + 3] * sup;
									sumB -= data[id + 0] * ia;
									sumG -= data[id + 1] * ia;
									sumR -= data[id + 2] * ia;
									sumA -= ia;

									sup = addz - sup;
									id = (((int)maxy + 1) * width + w) << 2;
									ia = data[id + 3] * sup;
									sumB -= data[id + 0] * ia;
									sumG -= data[id + 1] * ia;
									sumR -= data[id + 2] * ia;
									sumA -= ia;

									// cut is the window's length in rows and is the divisor for
									// alpha.
									cut -= addz;
								}
								else
								{
									id = ((int)maxy * width + w) << 2;
									ia = data[id + 3] * addz;
									sumB -= data[id + 0] * ia;
									sumG -= data[id + 1] * ia;
									sumR -= data[id + 2] * ia;
									sumA -= ia;

									cut -= addz;
								}
							}

							// Colors are weighted by alpha, so transparent pixels add nothing to
							// the color average; alpha is the mean over the window length cut.
							if (sumA > 0)
							{
								id = ((y * width + w) << 2);

								temp[id + 0] = Util.RoundToEvenByte(sumB / sumA);
								temp[id + 1] = Util.RoundToEvenByte(sumG / sumA);
								temp[id + 2] = Util.RoundToEvenByte(sumR / sumA);
								temp[id + 3] = Util.RoundToEvenByte(sumA / cut);
							}

							maxy += addz;
						}
					}
				);
			}
			else
			{
				// Serial version of the same column loop, using the shared i as its index.
				for (int x = 0; x < width; x++)
				{
					float sumB = 0, sumG = 0, sumR = 0, sumA = 0, cut = 0;
					float maxy = -addz;
					for (int y = 0; y < height; y++)
					{
						i = (y * width + x) << 2;
						float ia = data[i + 3];

						sumB += data[i + 0] * ia;
						sumG += data[i + 1] * ia;
						sumR += data[i + 2] * ia;
						sumA += ia;
						cut += 1;

						if (maxy >= 0)
						{
							int j = (int)(maxy + addz) - (int)maxy;
							if (j == 1)
							{
								float sup = 1.0f - (maxy - (int)maxy);
								i = (((int)maxy) * width + x) << 2;
								ia = data[i + 3] * sup;
								sumB -= data[i + 0] * ia;
								sumG -= data[i + 1] * ia;
								sumR -= data[i + 2] * ia;
								sumA -= ia;

								sup = addz - sup;
								i = (((int)maxy + 1) * width + x) << 2;
								ia = data[i + 3] * sup;
								sumB -= data[i + 0] * ia;
								sumG -= data[i + 1] * ia;
								sumR -= data[i + 2] * ia;
								sumA -= ia;

								cut -= addz;
							}
							else
							{
								i = (((int)maxy) * width + x) << 2;
								ia = data[i + 3] * addz;
								sumB -= data[i + 0] * ia;
								sumG -= data[i + 1] * ia;
								sumR -= data[i + 2] * ia;
								sumA -= ia;

								cut -= addz;
							}
						}

						if (sumA > 0)
						{
							i = (y * width + x) << 2;

							temp[i + 0] = Util.RoundToEvenByte(sumB / sumA);
							temp[i + 1] = Util.RoundToEvenByte(sumG / sumA);
							temp[i + 2] = Util.RoundToEvenByte(sumR / sumA);
							temp[i + 3] = Util.RoundToEvenByte(sumA / cut);
						}

						maxy += addz;
					}
				}
			}

			// The result is copied over the array returned by image.GetData().
			Buffer.BlockCopy(temp, 0, data, 0, data.Length);
		}
	}
}
