/*
 * Fills the region of interest of a video frame with a linear two-color gradient from a start
 * point to an end point, each end with its own color and opacity. Initialize records the layer and
 * its full-resolution size, which GetDefaultProperty uses as the default end point, so Initialize
 * has to run first. ProcessingImage rotates pixel coordinates so the gradient axis lies along Y.
 * It then fills pixels outside the two points with the end colors and interpolates between them,
 * splitting rows across threads when Parallel allows.
 */
using System;
using System.Linq;
using System.Drawing;

using NiVE2.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Threading;
using NiVE2.Plugin.Interface;

namespace NiVE2.PresetPlugin.Effect
{
	public class Gradient : EffectBase
	{
		/// <summary>
		/// Layer given to Initialize; its ResolutionRate scales stored positions to the working
		/// resolution when rendering.
		/// </summary>
		private ILayer l;
		/// <summary>
		/// Full-resolution layer size: the bounds at time 0 divided by ResolutionRate and rounded
		/// up, e.g. width 320 at rate 0.5 gives 640.
		/// </summary>
		private Size s = new Size();

		#region プラグイン情報
		public override string PluginName { get { return "グラデーション"; } }
		public override string Author  { get { return "taro"; } }
		public override string InfoLink { get { return ""; } }
		public override string Description { get { return "二色のグラデーションを描画します。"; } }
		public override string Category { get { return "描画"; } }
		public override bool IsAudioEffect { get { return false; } }
		public override bool IsVideoEffect { get { return true; } }
		#endregion

		public override void Initialize(ILayer layer)
		{
			this.l = layer;
			RectangleF r = layer.GetImageBounds(0);
			this.s = new Size((int)Math.Ceiling(r.Width / layer.ResolutionRate), (int)Math.Ceiling(r.Height / layer.ResolutionRate));
		}
		public override object SaveInnerData() { return null; }
		public override void LoadInnerData(object data) { }
		/// <summary>
		/// The end position defaults to the size from Initialize, the bottom-right corner, so the
		/// default runs black to white from the top-left.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]
			{
				new ColorProperty("開始色", Color.Black),
				new NumberProperty("開始不透明度", 100, 100, 0),
				new VertexProperty("開始位置", new Point(), double.MaxValue, double.MinValue),
				new ColorProperty("終了色", Color.White),
				new NumberProperty("終了不透明度", 100, 100, 0),
				new VertexProperty("終了位置", new Point(s), double.MaxValue, double.MinValue),
			};
		}
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]
			{
				new ColorPropertyEditControl("開始色"),
				new NumberPropertyEditControl("開始不透明度", 1, NumberPropertyEditControlType.Int),
				new VertexPropertyEditControl("開始位置", 1, VertexPropertyEditControlType.PointOrSize),
				new ColorPropertyEditControl("終了色"),
				new NumberPropertyEditControl("終了不透明度", 1, NumberPropertyEditControlType.Int),
				new VertexPropertyEditControl("終了位置", 1, VertexPropertyEditControlType.PointOrSize),
			};
		}
		public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time) { return roi; }
		public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			Color sc = ((ColorProperty)property["開始色"]).Color;
			byte scb = sc.B;
			byte scg = sc.G;
			byte scr = sc.R;
			// Opacity percent mapped to 0–255 and rounded half away from zero: 100 gives 255, 50
			// gives 127.5 which becomes 128.
			byte sca = (byte)Math.Round(((NumberProperty)property["開始不透明度"]).DoubleValue * 2.55, 0, MidpointRounding.AwayFromZero);
			Color ec = ((ColorProperty)property["終了色"]).Color;
			byte ecb = ec.B;
			byte ecg = ec.G;
			byte ecr = ec.R;
			byte eca = (byte)Math.Round(((NumberProperty)property["終了不透明度"]).DoubleValue * 2.55, 0, MidpointRounding.AwayFromZero);
			PointF sp = ((VertexProperty)property["開始位置"]).PointFValue;
			PointF ep = ((VertexProperty)property["終了位置"]).PointFValue;
			// Positions are kept at full resolution; multiplying by ResolutionRate moves them into
			// the pixel space of a reduced image.
			sp = new PointF(sp.X * (float)l.ResolutionRate, sp.Y * (float)l.ResolutionRate);
			ep = new PointF(ep.X * (float)l.ResolutionRate, ep.Y * (float)l.ResolutionRate);

			// Pixels are four bytes with blue first, so x is the byte offset of the region's left
			// edge; width and height are exclusive right and bottom edges, not sizes.
			int x = roi.InterestX * 4;
			int y = roi.InterestY;
			int width = roi.Interest.Right;
			int height = roi.Interest.Bottom;
			int line = image.Width * 4;

			// Pivot at half the larger image dimension; r is the start-to-end direction in degrees
			// from Atan2(dx, dy), and rotating by it lets only the transformed Y serve as position
			// along the gradient.
			float w = Math.Max(roi.ImageHeight, roi.ImageWidth) * 0.5f;
			double r = Math.Atan2(ep.X - sp.X, ep.Y - sp.Y) * 180 / Math.PI;

			byte[] imageData = image.GetData();
			Matrix3D m = new Matrix3D();
			m.RotateAt(w, w, (float)r);
			float tsp = m.GetPoint(sp.X, sp.Y).Y;
			float tep = m.GetPoint(ep.X, ep.Y).Y;
			// Keeps tsp at or below tep, swapping the colors too so each color stays with its own
			// point.
			if (tsp > tep)
			{
				float t = tsp;
				tsp = tep;
				tep = t;
				byte tb;
				tb = scb; scb = ecb; ecb = tb;
				tb = scg; scg = ecg; ecg = tb;
				tb = scr; scr = ecr; ecr = tb;
				tb = sca; sca = eca; eca = tb;
			}
			float pd = tep - tsp;
			// Per-channel change per unit along the axis, e.g. blue 0 to 255 over pd 100 gives
			// 2.55 per unit.
			float sb = (ecb - scb) / pd;
			float sg = (ecg - scg) / pd;
			float sr = (ecr - scr) / pd;
			float sa = (eca - sca) / pd;
			// Reused for pixels: translating by the image origin first puts region pixel
			// coordinates in the same space as sp and ep before the same rotation.
			m.LoadIdentity();
			m.Translate(-roi.ImageX, -roi.ImageY);
			m.RotateAt(w, w, (float)r);

			if (Parallel.CanMultiThreading)
			{
				Parallel.For(y, height, h =>
				{
					// Fractions lost when a channel is truncated to a byte carry into the next
					// pixel of the row: 10.6 is written as 10 and 0.6 is added onward. Each row
					// starts with zero carry, so rows can run on separate threads.
					float db = 0, dg = 0, dr = 0, da = 0;
					int xx = roi.InterestX;
					int idx = h * line + x;
					while (xx < width)
					{
						float p = m.GetPoint(xx, h).Y;
						// Pixels before the start take the start color, those past the end the end
						// color; the rest are interpolated.
						if (tsp > p)
						{
							imageData[idx + 0] = scb;
							imageData[idx + 1] = scg;
							imageData[idx + 2] = scr;
							imageData[idx + 3] = sca;
						}
						else if (tep < p)
						{
							imageData[idx + 0] = ecb;
							imageData[idx + 1] = ecg;
							imageData[idx + 2] = ecr;
							imageData[idx + 3] = eca;
						}
						else
						{
							p = p - tsp;
							float db2 = scb + (sb * p) + db;
							float dg2 = scg + (sg * p) + dg;
							float dr2 = scr + (sr * p) + dr;
							float da2 = sca + (sa * p) + da;
							byte db3 = (byte)db2;
							byte dg3 = (byte)dg2;
							byte dr3 = (byte)dr2;
							byte da3 = (byte)da2;
							db = db2 - db3;
							dg = dg2 - dg3;
							dr = dr2 - dr3;
							da = da2 - da3;
							imageData[idx + 0] = db3;
							imageData[idx + 1] = dg3;
							imageData[idx + 2] = dr3;
							imageData[idx + 3] = da3;
						}
						xx++;
						idx = idx + 4;
					}
				});
			}
			else
			{
				// The same per-row work as the parallel branch, run on the calling thread.
				for (int yy = y; yy < height; yy++)
				{
					float db = 0, dg = 0, dr = 0, da = 0;
					int xx = roi.InterestX;
					int idx = yy * line + x;
					while (xx < width)
					{
						float p = m.GetPoint(xx, yy).Y;
						if (tsp > p)
						{
							imageData[idx + 0] = scb;
							imageData[idx + 1] = scg;
							imageData[idx + 2] = scr;
							imageData[idx + 3] = sca;
						}
						else if (tep < p)
						{
							imageData[idx + 0] = ecb;
							imageData[idx + 1] = ecg;
							imageData[idx + 2] = ecr;
							imageData[idx + 3] = eca;
						}
						else
						{
							p = p - tsp;
							float db2 = scb + (sb * p) + db;
							float dg2 = scg + (sg * p) + dg;
							float dr2 = scr + (sr * p) + dr;
							float da2 = sca + (sa * p) + da;
							byte db3 = (byte)db2;
							byte dg3 = (byte)dg2;
							byte dr3 = (byte)dr2;
							byte da3 = (byte)da2;
							db = db2 - db3;
							dg = dg2 - dg3;
							dr = dr2 - dr3;
							da = da2 - da3;
							imageData[idx + 0] = db3;
							imageData[idx + 1] = dg3;
							imageData[idx + 2] = dr3;
							imageData[idx + 3] = da3;
						}
						xx++;
						idx = idx + 4;
					}
				}
			}

			// Returns the bitmap instance it was given.
			return image;
		}
		public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time) { throw new NotSupportedException(); }
		public override void Dispose() { }
	}
}
