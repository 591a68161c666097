/*
 * Video-only effect that remaps each pixel inside the ROI interest rectangle to a source pixel
 * pushed outward from a center point, by a distance that grows as a power of the pixel's radius.
 * Initialize stores the layer, and GetDefaultProperty needs that layer to place the default
 * center, so Initialize must run first. ProcessingImage reads the properties and builds a new
 * bitmap row by row in one of four copies of the same loop: parallel or serial, bilinear or
 * nearest sampling. It then disposes the input and returns the new bitmap. Pixels outside the
 * interest are copied unchanged.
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
	/// 魚眼
	/// </summary>
	public unsafe class Fisheye : EffectBase
	{
		public override string PluginName { get { return "魚眼"; } }
		public override string Author { get { return "sample"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description
		{
			get { return "イメージを魚眼レンズを通して見たような形に変形します。"; }
		}
		public override string Category { get { return "ディストーション"; } }

		public override bool IsAudioEffect { get { return false; } }

		public override bool IsVideoEffect { get { return true; } }
		/// <summary>
		/// Layer set in Initialize; read for its image bounds and ResolutionRate.
		/// </summary>
		private ILayer l;

		public override void Initialize(ILayer layer)
		{
			l = layer;
		}

		public override object SaveInnerData() { return null; }
		public override void LoadInnerData(object data) { }

		/// <summary>
		/// 初期化時に呼び出される初期化されたプロパティが取得されます
		/// </summary>
		/// <returns>設定するプロパティ</returns>
		public override PropertyBase[] GetDefaultProperty()
		{
			// The time-0 bounds are divided by ResolutionRate so the default center is in unscaled
			// layer units: a 1920x1080 image at rate 0.5 gives a center of (1920, 1080).
			var size = l.GetImageBounds(0).Size;
			size = new System.Drawing.SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));

			return new PropertyBase[] {
				new NumberProperty("歪み", 1, 10000, 0),
				new NumberProperty("高さ", 2, 1000, 1),
				new VertexProperty("中心点", new System.Drawing.PointF(size.Width * 0.5f, size.Height * 0.5f), float.MaxValue, float.MinValue),
				new BooleanProperty("補間", true)
			};
		}

		/// <summary>
		/// プロパティの設定に必要なコントロールを取得します
		/// </summary>
		/// <returns>設定に必要なコントロール</returns>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] {
				new NumberPropertyEditControl("歪み", type: NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("高さ", type: NumberPropertyEditControlType.Double),
				new VertexPropertyEditControl("中心点", type: VertexPropertyEditControlType.PointFOrSizeF),
				new BooleanPropertyEditControl("補間")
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
			// The distortion value is scaled by 0.0001, so 100 becomes 0.01.
			float distance1 = (((NumberProperty)property["歪み"]).SingleValue) * 0.0001f;
			double pow = ((NumberProperty)property["高さ"]).DoubleValue;

			// Zero distortion, a height of 1 or less, or an empty interest returns the input
			// bitmap itself, untouched and not disposed.
			if (distance1 > 0 && pow > 1 && roi.InterestWidth > 0 && roi.InterestHeight > 0)
			{
				// Both delegates are null here, so act ?? (act = ...) only stores the lambda
				// before passing it.
				Action<int> act = null, act2 = null;
				NBitmap dist;
				byte[] src;
				{
					int imageWidth = (int)image.Width, imageHeight = (int)image.Height;
					// width and height are the exclusive right and bottom edges of the interest,
					// not sizes.
					int x = roi.Interest.Left, y = roi.Interest.Top, width = x + roi.Interest.Width, height = y + roi.Interest.Height;
					// Bytes per row at 4 bytes per pixel, used for whole-row copies outside the
					// interest.
					int line = imageWidth * 4;
					float res = (float)this.l.ResolutionRate;
					// Worked example: distortion 100 and height 2 give distance = 0.01 * 0.1^2 =
					// 0.0001, so a pixel 100 units from the center samples dd = 100^2 * 0.0001 = 1
					// unit further out.
					float distance = distance1 * (float)Math.Pow(0.1, pow);
					// The center is in layer units; adding the ROI image offset divided by res
					// puts it in the same units as pixel index / res used below.
					float fx = ((VertexProperty)property["中心点"]).PointFValue.X + roi.ImageX / res;
					float fy = ((VertexProperty)property["中心点"]).PointFValue.Y + roi.ImageY / res;

					// Memory is requested from the cache manager before the same-sized output is
					// allocated, and the new bitmap is then registered as a weak cache entry.
					CacheManager.Manager.DemandTemporalMemory(image.DataSize);
					dist = new NBitmap(image.Width, image.Height);
					CacheManager.Manager.AddWeakCache(dist, dist.DataSize);

					src = image.GetData();
					byte[] dest = dist.GetData();

					unsafe
					{
						// Each row writes only its own slice of dest and only reads src, so rows
						// can run in parallel without locking.
						if (Parallel.CanMultiThreading)
						{
							if (((BooleanProperty)property["補間"]).Boolean)
							{
								Parallel.For(0, imageHeight, act ?? (act = h =>
								{
									// Rows inside the interest have three spans: left of x copied,
									// x up to width remapped, width onward copied.
									if (h >= y && h < height)
									{
										// j is the byte offset of pixel (0, h) and advances 4 per
										// pixel across all three spans.
										int j = h * imageWidth * 4;
										// Vertical offset from the center in layer units, constant
										// for the whole row.
										float yy = h / res - fy;

										for (int i = 0; i < x; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}

										for (int i = x; i < width; i++)
										{
											// The pixel's offset from the center becomes an angle
											// and a radius r; r^pow * distance is the outward
											// shift in layer units along that angle.
											float xx = i / res - fx;
											double radian = Math.Atan2(yy, xx);
											float sin = (float)Math.Sin(radian);
											float cos = (float)Math.Cos(radian);
											float dd = (float)Math.Sqrt(xx * xx + yy * yy);
											dd = (float)Math.Pow(dd, pow) * distance;

											// The shift is scaled back to pixels by res, and the
											// source is sampled bilinearly at the fractional
											// position; Bilinear yields the four channel bytes.
											byte[] pi = src.Bilinear(new System.Drawing.PointF(i + dd * res * cos, h + dd * res * sin), imageWidth, imageHeight);

											dest[j] = pi[0];
											dest[j + 1] = pi[1];
											dest[j + 2] = pi[2];
											dest[j + 3] = pi[3];

											j += 4;
										}

										for (int i = width; i < imageWidth; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}
									}
									else
									{
										// Rows outside the interest are copied whole.
										int i = h * imageWidth * 4;
										Buffer.BlockCopy(src, i, dest, i, line);
									}
								}
								));
							}
							else
							{
								Parallel.For(0, imageHeight, act2 ?? (act2 = h =>
								{
									if (h >= y && h < height)
									{
										int j = h * imageWidth * 4;
										float yy = h / res - fy;

										for (int i = 0; i < x; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}

										for (int i = x; i < width; i++)
										{
											float xx = i / res - fx;
											double radian = Math.Atan2(yy, xx);
											float sin = (float)Math.Sin(radian);
											float cos = (float)Math.Cos(radian);
											float dd = (float)Math.Sqrt(xx * xx + yy * yy);
											dd = (float)Math.Pow(dd, pow) * distance;

											// Nearest sampling truncates the shifted position
											// toward zero.
											int xxx = (int)(i + dd * res * cos), yyy = (int)(h + dd * res * sin);

											// Samples that fall outside the image skip the write,
											// leaving that dest pixel as it was in the newly
											// created bitmap.
											if (xxx > -1 && xxx < imageWidth && yyy > -1 && yyy < imageHeight)
											{
												// Byte offset of source pixel (xxx, yyy).
												var j4 = (yyy * imageWidth + xxx) << 2;
												dest[j] = src[j4];
												dest[j + 1] = src[j4 + 1];
												dest[j + 2] = src[j4 + 2];
												dest[j + 3] = src[j4 + 3];
											}

											j += 4;
										}

										for (int i = width; i < imageWidth; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}
									}
									else
									{
										int i = h * imageWidth * 4;
										Buffer.BlockCopy(src, i, dest, i, line);
									}
								}
								));
							}
						}
						else
						{
							// Serial fallback with the same per-row logic as the parallel
							// branches.
							if (((BooleanProperty)property["補間"]).Boolean)
							{
								for (int h = 0; h < imageHeight; h++)
								{
									if (h >= y && h < height)
									{
										int j = h * imageWidth * 4;
										float yy = h / res - fy;

										for (int i = 0; i < x; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}

										for (int i = x; i < width; i++)
										{
											float xx = i / res - fx;
											double radian = Math.Atan2(yy, xx);
											float sin = (float)Math.Sin(radian);
											float cos = (float)Math.Cos(radian);
											float dd = (float)Math.Sqrt(xx * xx + yy * yy);
											dd = (float)Math.Pow(dd, pow) * distance;

											byte[] pi = src.Bilinear(new System.Drawing.PointF(i + dd * res * cos, h + dd * res * sin), imageWidth, imageHeight);

											dest[j] = pi[0];
											dest[j + 1] = pi[1];
											dest[j + 2] = pi[2];
											dest[j + 3] = pi[3];

											j += 4;
										}

										for (int i = width; i < imageWidth; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}
									}
									else
									{
										int i = h * imageWidth * 4;
										Buffer.BlockCopy(src, i, dest, i, line);
									}
								}
							}
							else
							{
								for (int h = 0; h < imageHeight; h++)
								{
									if (h >= y && h < height)
									{
										int j = h * imageWidth * 4;
										float yy = h / res - fy;

										for (int i = 0; i < x; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}

										for (int i = x; i < width; i++)
										{
											float xx = i / res - fx;
											double radian = Math.Atan2(yy, xx);
											float sin = (float)Math.Sin(radian);
											float cos = (float)Math.Cos(radian);
											float dd = (float)Math.Sqrt(xx * xx + yy * yy);
											dd = (float)Math.Pow(dd, pow) * distance;

											int xxx = (int)(i + dd * res * cos), yyy = (int)(h + dd * res * sin);

											if (xxx > -1 && xxx < imageWidth && yyy > -1 && yyy < imageHeight)
											{
												var j4 = (yyy * imageWidth + xxx) << 2;
												dest[j] = src[j4];
												dest[j + 1] = src[j4 + 1];
												dest[j + 2] = src[j4 + 2];
												dest[j + 3] = src[j4 + 3];
											}

											j += 4;
										}

										for (int i = width; i < imageWidth; i++)
										{
											dest[j] = src[j];
											dest[j + 1] = src[j + 1];
											dest[j + 2] = src[j + 2];
											dest[j + 3] = src[j + 3];
											j += 4;
										}
									}
									else
									{
										int i = h * imageWidth * 4;
										Buffer.BlockCopy(src, i, dest, i, line);
									}
								}
							}
						}
					}
				}

				// The input is disposed, and the caller receives the new bitmap in its place.
				image.Dispose();
				return dist;
			}
			return image;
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
			// Always throws; IsAudioEffect returns false.
			throw new NotImplementedException();
		}

		public override void Dispose()
		{

		}
	}
}
