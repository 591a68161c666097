/*
 * Remaps a 4-byte-per-pixel bitmap between a rectangular layout and a polar layout centred on the
 * image, writing only the destination pixels inside roi. Each method walks the destination pixels
 * and works out where each one comes from in src. It then either samples that point through
 * InterpolationMethods.Bilinear or copies the nearest whole source pixel. The coordinate maps of
 * ToPolarForBlur and ToRectForBlur undo each other, while ToPolar and ToRect blend their maps with
 * the identity by a progress factor. Every method picks a Parallel.For branch or an equivalent
 * sequential loop with the same body.
 */
using System;
using System.Drawing;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	internal static class PolarDistortion
	{
		/// <summary>
		/// Unwraps src so that angle around the centre runs horizontally and distance from the
		/// centre runs down the rows. Destination offsets are built from src.Width, so dst must
		/// have the same width and at least roi.Bottom rows. Pixels outside roi are never written.
		/// </summary>
		public static void ToPolarForBlur(NBitmap src, NBitmap dst, Rectangle roi, bool interpolation)
		{
			int imageWidth = src.Width;
			int imageHeight = src.Height;
			double mx = imageWidth * 0.5;
			double my = imageHeight * 0.5;
			// Scales distance so that the half-diagonal, the farthest any pixel can be from the
			// centre, lands on row imageHeight. For example, a 300x200 image has a half-diagonal
			// of about 180.28, so rl is about 1.109.
			double rl = imageHeight / System.Math.Sqrt(mx * mx + my * my);
			double hpi = Math.PI * 1.5;
			// Math.Atan2 returns values in (-π, π], so adding hpi gives (0.5π, 2.5π]. Multiplying
			// by wpi = W/(3π) puts the angle in (W/6, 5W/6], which is the middle two thirds of the
			// source width.
			double wpi = imageWidth / (Math.PI * 3.0);
			byte[] sdata = src.GetData();
			byte[] ddata = dst.GetData();
			int left = roi.Left;
			int top = roi.Top;
			int right = roi.Right;
			int bottom = roi.Bottom;
			// With interpolation the fractional source point is passed to Bilinear; without it the
			// point is rounded and copied only when it lies inside src.
			if (interpolation)
			{
				// Each iteration writes only row h of dst, so rows can run concurrently without
				// touching each other's bytes.
				if (Parallel.CanMultiThreading)
				{
					int roiTop = top;
					int roiBottom = bottom;
					Parallel.For(roiTop, roiBottom, delegate(int h)
					{
						double cy = my - h;
						int startX = left;
						// Four bytes per pixel, so the byte offset of pixel (left, h) is (h *
						// width + left) * 4.
						int destOffset = ((h * imageWidth) + left) << 2;
						while (startX < right)
						{
							double cx = mx - startX;
							// The centre is measured as mx - x and my - y, so both offsets are
							// negated. For the 300x200 example, the centre pixel (150,100) gives
							// atan2(0,0) = 0, source x = 1.5π * 300/(3π) = 150 and source y = 0,
							// so the centre samples the middle of the top row.
							byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF((float)((Math.Atan2(cy, cx) + hpi) * wpi), (float)(Math.Sqrt(cx * cx + cy * cy) * rl)), imageWidth, imageHeight);
							ddata[destOffset + 0] = pixel[0];
							ddata[destOffset + 1] = pixel[1];
							ddata[destOffset + 2] = pixel[2];
							ddata[destOffset + 3] = pixel[3];
							startX++;
							destOffset += 4;
						}
					});
					return;
				}
				// Sequential fallback with the same per-row work as the parallel branch above.
				for (int y = top; y < bottom; y++)
				{
					double cy = my - y;
					int x = left;
					int destOffset = ((y * imageWidth) + left) << 2;
					while (x < right)
					{
						double cx = mx - x;
						byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF((float)((Math.Atan2(cy, cx) + hpi) * wpi), (float)(Math.Sqrt(cx * cx + cy * cy) * rl)), imageWidth, imageHeight);
						ddata[destOffset + 0] = pixel[0];
						ddata[destOffset + 1] = pixel[1];
						ddata[destOffset + 2] = pixel[2];
						ddata[destOffset + 3] = pixel[3];
						x++;
						destOffset += 4;
					}
				}
				return;
			}
			if (Parallel.CanMultiThreading)
			{
				int roiTop = top;
				int roiBottom = bottom;
				Parallel.For(roiTop, roiBottom, delegate(int h)
				{
					double cy = my - h;
					int startX = left;
					int destOffset = ((h * imageWidth) + left) << 2;
					while (startX < right)
					{
						double cx = mx - startX;
						int px = Util.RoundToEvenInt32((Math.Atan2(cy, cx) + hpi) * wpi);
						int py = Util.RoundToEvenInt32(Math.Sqrt(cx * cx + cy * cy) * rl);
						// Points outside src are skipped, leaving whatever dst already held. In
						// the 300x200 example, corner (0,0) has distance 180.28, which gives py =
						// 200 = imageHeight, so it is skipped.
						if (px > -1 && px < imageWidth && py > -1 && py < imageHeight)
						{
							int srcOffset = ((py * imageWidth) + px) << 2;
							ddata[destOffset + 0] = sdata[srcOffset + 0];
							ddata[destOffset + 1] = sdata[srcOffset + 1];
							ddata[destOffset + 2] = sdata[srcOffset + 2];
							ddata[destOffset + 3] = sdata[srcOffset + 3];
						}
						startX++;
						destOffset += 4;
					}
				});
				return;
			}
			// Sequential nearest-pixel path, identical to the parallel body above.
			for (int y = top; y < bottom; y++)
			{
				double cy = my - y;
				int x = left;
				int destOffset = ((y * imageWidth) + left) << 2;
				while (x < right)
				{
					double cx = mx - x;
					int px = Util.RoundToEvenInt32((Math.Atan2(cy, cx) + hpi) * wpi);
					int py = Util.RoundToEvenInt32(Math.Sqrt(cx * cx + cy * cy) * rl);
					if (px > -1 && px < imageWidth && py > -1 && py < imageHeight)
					{
						int srcOffset = ((py * imageWidth) + px) << 2;
						ddata[destOffset + 0] = sdata[srcOffset + 0];
						ddata[destOffset + 1] = sdata[srcOffset + 1];
						ddata[destOffset + 2] = sdata[srcOffset + 2];
						ddata[destOffset + 3] = sdata[srcOffset + 3];
					}
					x++;
					destOffset += 4;
				}
			}
		}

		/// <summary>
		/// Wraps an image unwrapped by ToPolarForBlur back into rectangular form. Each destination
		/// column is an angle and each row a distance, and the method traces that ray outward from
		/// the centre. dst must share src's width, as in ToPolarForBlur.
		/// </summary>
		public static void ToRectForBlur(NBitmap src, NBitmap dst, Rectangle roi, bool interpolation)
		{
			int imageWidth = src.Width;
			int imageHeight = src.Height;
			int mw = imageWidth - 1;
			int mh = imageHeight - 1;
			double mx = imageWidth * 0.5;
			double my = imageHeight * 0.5;
			// This is the reciprocal of ToPolarForBlur's rl, so row imageHeight reaches the
			// half-diagonal again.
			double rl = (1.0 / (double)imageHeight) * System.Math.Sqrt(mx * mx + my * my);
			// The angle is w * 3π/W - 0.5π. This is ToPolarForBlur's angle with its 1.5π offset
			// removed and π added back, because ToPolarForBlur measured from the centre with
			// negated offsets; that makes the two maps inverses.
			double wpi = (1.0 / (double)imageWidth) * Math.PI * 3d;
			double hpi = Math.PI * 0.5;
			byte[] sdata = src.GetData();
			byte[] ddata = dst.GetData();
			int left = roi.Left;
			int top = roi.Top;
			int right = roi.Right;
			int bottom = roi.Bottom;
			if (interpolation)
			{
				if (Parallel.CanMultiThreading)
				{
					int roiLeft = left;
					int roiRight = right;
					// Works column by column: the angle and its cosine and sine depend only on w,
					// so they are computed once per column. Each iteration writes only column w.
					Parallel.For(roiLeft, roiRight, delegate(int w)
					{
						double cx = (double)w * wpi - hpi;
						double cosX = System.Math.Cos(cx) * rl;
						double sinX = System.Math.Sin(cx) * rl;
						int startX = top;
						// Starts at row top in column w. Each step down adds one row stride of
						// imageWidth * 4 bytes.
						int destOffset = ((top * imageWidth) + w) << 2;
						while (startX < bottom)
						{
							// cy holds the horizontal source coordinate and cx2 the vertical one,
							// as passed to PointF below.
							float cy = (float)(cosX * startX + mx);
							float cx2 = (float)(sinX * startX + my);
							// Rays leaving the image are clamped to the edge row or column, so
							// edge colours are stretched outward instead of leaving gaps.
							if (cy < 0f)
							{
								cy = 0f;
							}
							else if (cy > mw)
							{
								cy = mw;
							}
							if (cx2 < 0f)
							{
								cx2 = 0f;
							}
							else if (cx2 > mh)
							{
								cx2 = mh;
							}
							byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF(cy, cx2), imageWidth, imageHeight);
							ddata[destOffset + 0] = pixel[0];
							ddata[destOffset + 1] = pixel[1];
							ddata[destOffset + 2] = pixel[2];
							ddata[destOffset + 3] = pixel[3];
							startX++;
							destOffset += imageWidth << 2;
						}
					});
					return;
				}
				// Sequential fallback, one column at a time, matching the parallel body.
				for (int x = left; x < right; x++)
				{
					double cx = (double)x * wpi - hpi;
					double cosX = System.Math.Cos(cx) * rl;
					double sinX = System.Math.Sin(cx) * rl;
					int y = top;
					int destOffset = ((top * imageWidth) + x) << 2;
					while (y < bottom)
					{
						float cy = (float)(cosX * y + mx);
						float cx2 = (float)(sinX * y + my);
						if (cy < 0f)
						{
							cy = 0f;
						}
						else if (cy > mw)
						{
							cy = mw;
						}
						if (cx2 < 0f)
						{
							cx2 = 0f;
						}
						else if (cx2 > mh)
						{
							cx2 = mh;
						}
						byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF(cy, cx2), imageWidth, imageHeight);
						ddata[destOffset + 0] = pixel[0];
						ddata[destOffset + 1] = pixel[1];
						ddata[destOffset + 2] = pixel[2];
						ddata[destOffset + 3] = pixel[3];
						y++;
						destOffset += imageWidth << 2;
					}
				}
				return;
			}
			if (Parallel.CanMultiThreading)
			{
				int roiLeft = left;
				int roiRight = right;
				Parallel.For(roiLeft, roiRight, delegate(int w)
				{
					double cx = (double)w * wpi - hpi;
					double cosX = System.Math.Cos(cx) * rl;
					double sinX = System.Math.Sin(cx) * rl;
					int startX = top;
					int destOffset = ((top * imageWidth) + w) << 2;
					while (startX < bottom)
					{
						// In the nearest-pixel case the point is rounded first and then clamped to
						// [0, mw] and [0, mh].
						int cy = Util.RoundToEvenInt32(cosX * startX + mx);
						int cx2 = Util.RoundToEvenInt32(sinX * startX + my);
						if (cy < 0)
						{
							cy = 0;
						}
						else if (cy > mw)
						{
							cy = mw;
						}
						if (cx2 < 0)
						{
							cx2 = 0;
						}
						else if (cx2 > mh)
						{
							cx2 = mh;
						}
						if (cy > -1 && cy < imageWidth && cx2 > -1 && cx2 < imageHeight)
						{
							int srcOffset = ((cx2 * imageWidth) + cy) << 2;
							ddata[destOffset + 0] = sdata[srcOffset + 0];
							ddata[destOffset + 1] = sdata[srcOffset + 1];
							ddata[destOffset + 2] = sdata[srcOffset + 2];
							ddata[destOffset + 3] = sdata[srcOffset + 3];
						}
						startX++;
						destOffset += imageWidth << 2;
					}
				});
				return;
			}
			// Sequential nearest-pixel path, matching the parallel body above.
			for (int x = left; x < right; x++)
			{
				double cx = (double)x * wpi - hpi;
				double cosX = System.Math.Cos(cx) * rl;
				double sinX = System.Math.Sin(cx) * rl;
				int y = top;
				int destOffset = ((top * imageWidth) + x) << 2;
				while (y < bottom)
				{
					int cy = Util.RoundToEvenInt32(cosX * y + mx);
					int cx2 = Util.RoundToEvenInt32(sinX * y + my);
					if (cy < 0)
					{
						cy = 0;
					}
					else if (cy > mw)
					{
						cy = mw;
					}
					if (cx2 < 0)
					{
						cx2 = 0;
					}
					else if (cx2 > mh)
					{
						cx2 = mh;
					}
					if (cy > -1 && cy < imageWidth && cx2 > -1 && cx2 < imageHeight)
					{
						int srcOffset = ((cx2 * imageWidth) + cy) << 2;
						ddata[destOffset + 0] = sdata[srcOffset + 0];
						ddata[destOffset + 1] = sdata[srcOffset + 1];
						ddata[destOffset + 2] = sdata[srcOffset + 2];
						ddata[destOffset + 3] = sdata[srcOffset + 3];
					}
					y++;
					destOffset += imageWidth << 2;
				}
			}
		}

		/// <summary>
		/// Polar unwrap blended with the identity. The source point is progress times a polar point
		/// plus (1 - progress) times (x, y). At progress 0 every pixel maps to itself; at 1 the map
		/// is fully polar.
		/// </summary>
		public static void ToPolar(NBitmap src, NBitmap dst, Rectangle roi, double progress, bool interpolation)
		{
			int imageWidth = src.Width;
			int imageHeight = src.Height;
			int left = roi.Left;
			int top = roi.Top;
			int right = roi.Right;
			int bottom = roi.Bottom;
			double mx = imageWidth * 0.5;
			double my = imageHeight * 0.5;
			// The extra factor of 2 means, at progress 1, only pixels within a quarter of the
			// diagonal from the centre reach source rows. With 300x200, rl is about 2.219, and
			// distance 90.14 already reaches row 200.
			double rl = imageHeight / System.Math.Sqrt(mx * mx + my * my) * progress * 2.0;
			// Atan2 plus π lies in (0, 2π], so this spreads a full turn over columns (0, W-1] when
			// progress is 1.
			double wpi = (imageWidth - 1) / (System.Math.PI * 2.0) * progress;
			// Weight of the untouched position; the rl and wpi terms already carry progress.
			double iprogress = 1.0 - progress;
			byte[] sdata = src.GetData();
			byte[] ddata = dst.GetData();
			if (interpolation)
			{
				if (Parallel.CanMultiThreading)
				{
					int roiTop = top;
					int roiBottom = bottom;
					Parallel.For(roiTop, roiBottom, delegate(int h)
					{
						double fy = my - h;
						double fy_2 = fy * fy;
						double iph = iprogress * h;
						int startX = left;
						int destOffset = ((h * imageWidth) + left) << 2;
						while (startX < right)
						{
							double fx = mx - startX;
							// The arguments are in the order (fx, fy), so the angle is measured
							// from straight up. A pixel directly above the centre gives atan2(0,
							// positive) = 0, which becomes π and then (W-1)/2 at progress 1. A
							// pixel directly below gives π, which becomes 2π and then W-1.
							byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF((float)((Math.Atan2(fx, fy) + Math.PI) * wpi + iprogress * startX), (float)(Math.Sqrt(fx * fx + fy_2) * rl + iph)), imageWidth, imageHeight);
							ddata[destOffset + 0] = pixel[0];
							ddata[destOffset + 1] = pixel[1];
							ddata[destOffset + 2] = pixel[2];
							ddata[destOffset + 3] = pixel[3];
							startX++;
							destOffset += 4;
						}
					});
					return;
				}
				// Sequential fallback with the same per-row work as the parallel branch.
				for (int y = top; y < bottom; y++)
				{
					double fy = my - y;
					double fy_2 = fy * fy;
					double iph = iprogress * y;
					int x = left;
					int destOffset = ((y * imageWidth) + left) << 2;
					while (x < right)
					{
						double fx = mx - x;
						byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF((float)((Math.Atan2(fx, fy) + Math.PI) * wpi + iprogress * x), (float)(Math.Sqrt(fx * fx + fy_2) * rl + iph)), imageWidth, imageHeight);
						ddata[destOffset + 0] = pixel[0];
						ddata[destOffset + 1] = pixel[1];
						ddata[destOffset + 2] = pixel[2];
						ddata[destOffset + 3] = pixel[3];
						x++;
						destOffset += 4;
					}
				}
				return;
			}
			if (Parallel.CanMultiThreading)
			{
				int roiTop = top;
				int roiBottom = bottom;
				Parallel.For(roiTop, roiBottom, delegate(int h)
				{
					double fy = my - h;
					double fy_2 = fy * fy;
					double iph = iprogress * h;
					int startX = left;
					int destOffset = ((h * imageWidth) + left) << 2;
					while (startX < right)
					{
						double fx = mx - startX;
						int px = Util.RoundToEvenInt32((Math.Atan2(fx, fy) + Math.PI) * wpi + iprogress * startX);
						int py = Util.RoundToEvenInt32(Math.Sqrt(fx * fx + fy_2) * rl + iph);
						// Rounded source points outside src are skipped, so those dst bytes keep
						// their earlier contents.
						if (px > -1 && px < imageWidth && py > -1 && py < imageHeight)
						{
							int srcOffset = ((py * imageWidth) + px) << 2;
							ddata[destOffset + 0] = sdata[srcOffset + 0];
							ddata[destOffset + 1] = sdata[srcOffset + 1];
							ddata[destOffset + 2] = sdata[srcOffset + 2];
							ddata[destOffset + 3] = sdata[srcOffset + 3];
						}
						startX++;
						destOffset += 4;
					}
				});
				return;
			}
			// Sequential nearest-pixel path, matching the parallel body above.
			for (int y = top; y < bottom; y++)
			{
				double fy = my - y;
				double fy_2 = fy * fy;
				double iph = iprogress * y;
				int x = left;
				int destOffset = ((y * imageWidth) + left) << 2;
				while (x < right)
				{
					double fx = mx - x;
					int px = Util.RoundToEvenInt32((Math.Atan2(fx, fy) + Math.PI) * wpi + iprogress * x);
					int py = Util.RoundToEvenInt32(Math.Sqrt(fx * fx + fy_2) * rl + iph);
					if (px > -1 && px < imageWidth && py > -1 && py < imageHeight)
					{
						int srcOffset = ((py * imageWidth) + px) << 2;
						ddata[destOffset + 0] = sdata[srcOffset + 0];
						ddata[destOffset + 1] = sdata[srcOffset + 1];
						ddata[destOffset + 2] = sdata[srcOffset + 2];
						ddata[destOffset + 3] = sdata[srcOffset + 3];
					}
					x++;
					destOffset += 4;
				}
			}
		}

		/// <summary>
		/// Polar-to-rectangular wrap blended with the identity. At progress 0 every destination
		/// pixel samples itself. Unlike ToRectForBlur, source points are not clamped, so in nearest
		/// mode rays leaving the image leave dst unchanged.
		/// </summary>
		public static void ToRect(NBitmap src, NBitmap dst, Rectangle roi, double progress, bool interpolation)
		{
			int imageWidth = src.Width;
			int imageHeight = src.Height;
			int left = roi.Left;
			int top = roi.Top;
			int right = roi.Right;
			int bottom = roi.Bottom;
			double mx = imageWidth * 0.5;
			double my = imageHeight * 0.5;
			double rl = (1.0 / (double)imageHeight) * System.Math.Sqrt(mx * mx + my * my);
			// The angle runs over [-π, π) as w goes from 0 to W, and row imageHeight reaches the
			// half-diagonal because rl is halfDiagonal/H.
			double wpi = (1.0 / (double)imageWidth) * Math.PI * 2d;
			double hpi = Math.PI;
			double iprogress = 1.0 - progress;
			byte[] sdata = src.GetData();
			byte[] ddata = dst.GetData();
			if (interpolation)
			{
				if (Parallel.CanMultiThreading)
				{
					int roiLeft = left;
					int roiRight = right;
					// Parallel over columns; the angle, cosine, sine and blend term ipw depend
					// only on w, and each iteration writes only column w.
					Parallel.For(roiLeft, roiRight, delegate(int w)
					{
						double fx = (double)w * wpi - hpi;
						double cosX = System.Math.Cos(fx) * rl;
						double sinX = System.Math.Sin(fx) * rl;
						double ipw = iprogress * w;
						int startX = top;
						int destOffset = ((top * imageWidth) + w) << 2;
						while (startX < bottom)
						{
							// Both coordinates are blended as progress * polarPoint + (1 -
							// progress) * (w, y). Out-of-range results go to Bilinear unclamped.
							float px = (float)((cosX * startX + mx) * progress + ipw);
							float py = (float)((sinX * startX + my) * progress + iprogress * startX);
							byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF(px, py), imageWidth, imageHeight);
							ddata[destOffset + 0] = pixel[0];
							ddata[destOffset + 1] = pixel[1];
							ddata[destOffset + 2] = pixel[2];
							ddata[destOffset + 3] = pixel[3];
							startX++;
							destOffset += imageWidth << 2;
						}
					});
					return;
				}
				// Sequential fallback, one column at a time, matching the parallel body.
				for (int x = left; x < right; x++)
				{
					double cx = (double)x * wpi - hpi;
					double cosX = System.Math.Cos(cx) * rl;
					double sinX = System.Math.Sin(cx) * rl;
					double ipw = iprogress * x;
					int y = top;
					int destOffset = ((top * imageWidth) + x) << 2;
					while (y < bottom)
					{
						float px = (float)((cosX * y + mx) * progress + ipw);
						float py = (float)((sinX * y + my) * progress + iprogress * y);
						byte[] pixel = InterpolationMethods.Bilinear(sdata, new PointF(px, py), imageWidth, imageHeight);
						ddata[destOffset + 0] = pixel[0];
						ddata[destOffset + 1] = pixel[1];
						ddata[destOffset + 2] = pixel[2];
						ddata[destOffset + 3] = pixel[3];
						y++;
						destOffset += imageWidth << 2;
					}
				}
				return;
			}
			if (Parallel.CanMultiThreading)
			{
				int roiLeft = left;
				int roiRight = right;
				Parallel.For(roiLeft, roiRight, delegate(int w)
				{
					double fx = (double)w * wpi - hpi;
					double cosX = System.Math.Cos(fx) * rl;
					double sinX = System.Math.Sin(fx) * rl;
					double ipw = iprogress * w;
					int startX = top;
					int destOffset = ((top * imageWidth) + w) << 2;
					while (startX < bottom)
					{
						int pw = Util.RoundToEvenInt32((cosX * startX + mx) * progress + ipw);
						int ph = Util.RoundToEvenInt32((sinX * startX + my) * progress + iprogress * startX);
						// Unlike ToRectForBlur there is no clamping here, so this check alone
						// keeps reads inside sdata.
						if (pw > -1 && pw < imageWidth && ph > -1 && ph < imageHeight)
						{
							int srcOffset = ((ph * imageWidth) + pw) << 2;
							ddata[destOffset + 0] = sdata[srcOffset + 0];
							ddata[destOffset + 1] = sdata[srcOffset + 1];
							ddata[destOffset + 2] = sdata[srcOffset + 2];
							ddata[destOffset + 3] = sdata[srcOffset + 3];
						}
						startX++;
						destOffset += imageWidth << 2;
					}
				});
				return;
			}
			// Sequential nearest-pixel path, identical to the parallel body above.
			for (int x = left; x < right; x++)
			{
				double cx = (double)x * wpi - hpi;
				double cosX = System.Math.Cos(cx) * rl;
				double sinX = System.Math.Sin(cx) * rl;
				double ipw = iprogress * x;
				int y = top;
				int destOffset = ((top * imageWidth) + x) << 2;
				while (y < bottom)
				{
					int pw = Util.RoundToEvenInt32((cosX * y + mx) * progress + ipw);
					int ph = Util.RoundToEvenInt32((sinX * y + my) * progress + iprogress * y);
					if (pw > -1 && pw < imageWidth && ph > -1 && ph < imageHeight)
					{
						int srcOffset = ((ph * imageWidth) + pw) << 2;
						ddata[destOffset + 0] = sdata[srcOffset + 0];
						ddata[destOffset + 1] = sdata[srcOffset + 1];
						ddata[destOffset + 2] = sdata[srcOffset + 2];
						ddata[destOffset + 3] = sdata[srcOffset + 3];
					}
					y++;
					destOffset += imageWidth << 2;
				}
			}
		}
	}
}
