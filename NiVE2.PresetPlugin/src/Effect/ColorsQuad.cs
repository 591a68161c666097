/*
 * Paints a smooth four-colour gradient into the region of interest and mixes it into the existing
 * pixels through a chosen blend mode and opacity. Initialize stores the layer, which both
 * GetDefaultProperty and ProcessingImage use, so it has to run before either of them. Each pixel
 * gets a weighted average of the four colours, and each weight falls with distance from that
 * colour's control point at a rate set by the blend property. The result goes to the selected
 * BlendMethod together with the opacity, row by row through Parallel.For when multithreading is
 * allowed and through a plain loop otherwise.
 */
using System;
using System.Drawing;

namespace NiVE2.PresetPlugin.Effect
{
	using Plugin.Interface;
	using Plugin.Property;
	using Plugin.Controls;
	using Drawing;
	using NiVE2.Utils;
	using NiVE2.Utils.Threading;
	using PresetPlugin.Utils;

	public class ColorsQuad : EffectBase
	{
		/// <summary>
		/// Layer passed to Initialize. It supplies the image bounds for the default point positions
		/// and the ResolutionRate used to map points to pixels.
		/// </summary>
		ILayer l;

		public override string PluginName
		{
			get { return "4色グラデーション"; }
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
			get { return "4色のグラデーションを描画します。"; }
		}

		public override string Category
		{
			get { return "描画"; }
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
			l = layer;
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
			// Default points sit at 10% and 90% of the layer image size at time 0 divided by
			// ResolutionRate. A 960-pixel-wide bound at rate 0.5 gives a width of 1920 and a first
			// point at x = 192.
			RectangleF b = l.GetImageBounds(0.0);
			SizeF size = new SizeF((int)Math.Ceiling(b.Width / l.ResolutionRate), (int)Math.Ceiling(b.Height / l.ResolutionRate));
			return new PropertyBase[]
			{
				new ColorProperty("カラー1", Color.Yellow),
				new VertexProperty("ポイント1", new PointF(size.Width * 0.1f, size.Height * 0.1f), double.MaxValue, double.MinValue), 
				new ColorProperty("カラー2", Color.Lime),
				new VertexProperty("ポイント2", new PointF(size.Width * 0.9f, size.Height * 0.1f), double.MaxValue, double.MinValue),
				new ColorProperty("カラー3", Color.Magenta),
				new VertexProperty("ポイント3", new PointF(size.Width * 0.1f, size.Height * 0.9f), double.MaxValue, double.MinValue),
				new ColorProperty("カラー4", Color.Blue),
				new VertexProperty("ポイント4", new PointF(size.Width * 0.9f, size.Height * 0.9f), double.MaxValue, double.MinValue),
				new NumberProperty("ブレンド", 100, 10000, 5),
				new NumberProperty("不透明度", 100, 100, 0),
				new SelectableProperty("ブレンドモード", 0, Util.BlendMode),
			};
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]
			{
				new PropertyNestBeginControl("位置とカラー"),
				new ColorPropertyEditControl("カラー1"),
				new VertexPropertyEditControl("ポイント1", 1, VertexPropertyEditControlType.PointFOrSizeF),
				new ColorPropertyEditControl("カラー2"), 
				new VertexPropertyEditControl("ポイント2", 1, VertexPropertyEditControlType.PointFOrSizeF),
				new ColorPropertyEditControl("カラー3"),
				new VertexPropertyEditControl("ポイント3", 1, VertexPropertyEditControlType.PointFOrSizeF),
				new ColorPropertyEditControl("カラー4"),
				new VertexPropertyEditControl("ポイント4", 1, VertexPropertyEditControlType.PointFOrSizeF),
				new PropertyNestEndControl(),
				new NumberPropertyEditControl("ブレンド", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("不透明度", 1, NumberPropertyEditControlType.Double),
				new SelectablePropertyEditControl("ブレンドモード")
			}; 
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			int x = roi.Interest.Left, y = roi.Interest.Top, w = roi.Interest.Right, h = roi.Interest.Bottom, iw = image.Width;
			byte[] data = image.GetData();
			// Opacity percent becomes 0–255: 100 gives 255, and 50 gives 127.5, which rounds to
			// the even 128.
			byte a = (((NumberProperty)property["不透明度"]).DoubleValue * 2.55).RoundToEvenByte();
			// At zero opacity nothing is painted. Only the replace mode (index 1) still acts,
			// clearing the region to transparent in the else branch below.
			if (a > 0)
			{
				Action<int> act = null;
				BlendMethod blend;
				// Indices 1 to 23 pick the listed methods; 0 and any other value use Normal.
				switch (((SelectableProperty)property["ブレンドモード"]).Selected)
				{
					case 1: blend = Drawing.Blend.Replace; break;
					case 2: blend = Drawing.Blend.Add; break;
					case 3: blend = Drawing.Blend.Subtract; break;
					case 4: blend = Drawing.Blend.Multiply; break;
					case 5: blend = Drawing.Blend.Screen; break;
					case 6: blend = Drawing.Blend.Overlay; break;
					case 7: blend = Drawing.Blend.HardLight; break;
					case 8: blend = Drawing.Blend.SoftLight; break;
					case 9: blend = Drawing.Blend.VividLight; break;
					case 10: blend = Drawing.Blend.LinearLight; break;
					case 11: blend = Drawing.Blend.PinLight; break;
					case 12: blend = Drawing.Blend.ColorDodge; break;
					case 13: blend = Drawing.Blend.LinearDodge; break;
					case 14: blend = Drawing.Blend.ColorBurn; break;
					case 15: blend = Drawing.Blend.LinearBurn; break;
					case 16: blend = Drawing.Blend.Darken; break;
					case 17: blend = Drawing.Blend.Lighten; break;
					case 18: blend = Drawing.Blend.Difference; break;
					case 19: blend = Drawing.Blend.Exclusion; break;
					case 20: blend = Drawing.Blend.Hue; break;
					case 21: blend = Drawing.Blend.Saturation; break;
					case 22: blend = Drawing.Blend.Color; break;
					case 23: blend = Drawing.Blend.Luminance; break;
					default: blend = Drawing.Blend.Normal; break;
				}

				// d is the exponent applied to the inverse squared distance. Blend 100 gives
				// sqrt(100) * 0.2 = 2, so d = 0.5 and the weight is 1/distance; blend 25 gives d =
				// 1, so the weight is 1/distance². Larger blend values shrink d, so colours spread
				// farther and mix more.
				double d = 1 / (Math.Sqrt(((NumberProperty)property["ブレンド"]).DoubleValue) * 0.2);
				// Upper cap for each weight; at blend 100 it is about 3.4e38 / 1e37 ≈ 34. A pixel
				// lying exactly on a point has an infinite inverse distance, and this cap keeps
				// its weight finite so the sum and the normalisation below stay finite.
				float max = float.MaxValue / (((NumberProperty)property["ブレンド"]).SingleValue * 1e+35f);
				PointF p = ((VertexProperty)property["ポイント1"]).PointFValue;
				// Points are stored in layer units. Multiplying by ResolutionRate and adding the
				// ROI's image offset puts them in this bitmap's pixel coordinates.
				float p0x = p.X * (float)l.ResolutionRate + roi.ImageX, p0y = p.Y * (float)l.ResolutionRate + roi.ImageY;
				p = ((VertexProperty)property["ポイント2"]).PointFValue;
				float p1x = p.X * (float)l.ResolutionRate + roi.ImageX, p1y = p.Y * (float)l.ResolutionRate + roi.ImageY;
				p = ((VertexProperty)property["ポイント3"]).PointFValue;
				float p2x = p.X * (float)l.ResolutionRate + roi.ImageX, p2y = p.Y * (float)l.ResolutionRate + roi.ImageY;
				p = ((VertexProperty)property["ポイント4"]).PointFValue;
				float p3x = p.X * (float)l.ResolutionRate + roi.ImageX, p3y = p.Y * (float)l.ResolutionRate + roi.ImageY;
				Color cc = ((ColorProperty)property["カラー1"]).Color;
				// Only R, G and B of each colour are read; opacity comes solely from the opacity
				// property.
				float c0r = cc.R, c0g = cc.G, c0b = cc.B;
				cc = ((ColorProperty)property["カラー2"]).Color;
				float c1r = cc.R, c1g = cc.G, c1b = cc.B;
				cc = ((ColorProperty)property["カラー3"]).Color;
				float c2r = cc.R, c2g = cc.G, c2b = cc.B;
				cc = ((ColorProperty)property["カラー4"]).Color;
				float c3r = cc.R, c3g = cc.G, c3b = cc.B;
				if (Parallel.CanMultiThreading)
				{
					int top = y, bottom = h;
					if (act == null)
					{
						act = (int cy) =>
						{
							// The squared vertical distance to each point is the same along a
							// whole row, so it is computed once per row.
							float mm0 = (cy - p0y) * (cy - p0y);
							float mm1 = (cy - p1y) * (cy - p1y);
							float mm2 = (cy - p2y) * (cy - p2y);
							float mm3 = (cy - p3y) * (cy - p3y);
							for (int cx = x, cp = (cy * iw + x) << 2; cx < w; ++cx, cp += 4)
							{
								float m0 = Util.Min(max, (float)Math.Pow(1d / ((cx - p0x) * (cx - p0x) + mm0), d)),
									m1 = Util.Min(max, (float)Math.Pow(1d / ((cx - p1x) * (cx - p1x) + mm1), d)),
									m2 = Util.Min(max, (float)Math.Pow(1d / ((cx - p2x) * (cx - p2x) + mm2), d)),
									m3 = Util.Min(max, (float)Math.Pow(1d / ((cx - p3x) * (cx - p3x) + mm3), d));
								// t normalises the four weights so they sum to 1, which makes the
								// colour a weighted average. A pixel at the same distance from all
								// four points gets the plain mean of the four colours. The
								// float.Epsilon floor keeps t above zero.
								float t = Util.Max(1 / (m0 + m1 + m2 + m3), float.Epsilon);
								// The blend method combines the computed colour with the pixel at
								// byte offset cp, using opacity a.
								blend(
									data,
									((c0r * m0 + c1r * m1 + c2r * m2 + c3r * m3) * t).RoundToEvenByte(),
									((c0g * m0 + c1g * m1 + c2g * m2 + c3g * m3) * t).RoundToEvenByte(),
									((c0b * m0 + c1b * m1 + c2b * m2 + c3b * m3) * t).RoundToEvenByte(),
									a, cp);
							}
						};
					}
					Parallel.For(top, bottom, act);
				}
				else
				{
					// Same per-row computation as the parallel path, run sequentially.
					for (int cy = y; cy < h; ++cy)
					{
						float mm0 = (cy - p0y) * (cy - p0y);
						float mm1 = (cy - p1y) * (cy - p1y);
						float mm2 = (cy - p2y) * (cy - p2y);
						float mm3 = (cy - p3y) * (cy - p3y);
						for (int cx = x, cp = (cy * iw + x) << 2; cx < w; ++cx, cp += 4)
						{
							float m0 = Util.Min(max, (float)Math.Pow(1d / ((cx - p0x) * (cx - p0x) + mm0), d)),
								m1 = Util.Min(max, (float)Math.Pow(1d / ((cx - p1x) * (cx - p1x) + mm1), d)),
								m2 = Util.Min(max, (float)Math.Pow(1d / ((cx - p2x) * (cx - p2x) + mm2), d)),
								m3 = Util.Min(max, (float)Math.Pow(1d / ((cx - p3x) * (cx - p3x) + mm3), d));
							float t = Util.Max(1 / (m0 + m1 + m2 + m3), float.Epsilon);
							blend(
								data,
								((c0r * m0 + c1r * m1 + c2r * m2 + c3r * m3) * t).RoundToEvenByte(),
								((c0g * m0 + c1g * m1 + c2g * m2 + c3g * m3) * t).RoundToEvenByte(),
								((c0b * m0 + c1b * m1 + c2b * m2 + c3b * m3) * t).RoundToEvenByte(),
								a, cp);
						}
					}
				}
			}
			else if (((SelectableProperty)property["ブレンドモード"]).Selected == 1)
				image.GetData().FillRect(Color.Transparent.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);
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
