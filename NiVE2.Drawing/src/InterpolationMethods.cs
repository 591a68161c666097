/*
 * Samples a colour at a fractional point of a buffer of width × height pixels, four bytes each,
 * stored row by row with alpha at offset 3. Every method returns a new four-byte array in the
 * source's byte order, and returns all zeros (fully transparent) for points outside its reach.
 * Bilinear, Bicubic and Hermite weight each neighbour's colour by its alpha and divide by the
 * summed weighted alpha, so transparent neighbours do not darken the result.
 */
using System.Drawing;

namespace NiVE2.Drawing
{
	public static class InterpolationMethods
	{
		public static byte[] NearestNeighbor(byte[] src, PointF p, int width, int height)
		{
			// Rounds to the closest pixel; the byte offset is the pixel number shifted left by
			// two, that is, times four.
			int x = Utils.RoundToInt(p.X);
			int y = Utils.RoundToInt(p.Y);
			if (x > -1 && x < width && y > -1 && y < height) {
				int index = (y * width + x) << 2;
				return new byte[]{src[index], src[index+1], src[index+2], src[index+3]};
			}
			return new byte[4];
		}
		
		public static byte[] Bilinear(byte[] src, PointF p, int width, int height)
		{
			int x = Utils.Floor(p.X);
			int y = Utils.Floor(p.Y);
			// Accepts x and y of -1 so that points just left of or above the image blend with its
			// edge.
			if (x > -2 && x < width && y > -2 && y < height) {
				int index = (y * width + x) << 2;
				float dx = p.X - x;
				float dy = p.Y - y;
				
				// Neighbours that lie outside the image keep these defaults, and their alpha of 0
				// removes them from the weighted sums.
				byte tly_a = 0;
				byte tly_b = 255;
				byte tly_g = 255;
				byte tly_r = 255;
				
				byte try_a = 0;
				byte try_b = 255;
				byte try_g = 255;
				byte try_r = 255;
				
				byte bly_a = 0;
				byte bly_b = 255;
				byte bly_g = 255;
				byte bly_r = 255;
				
				byte bry_a = 0;
				byte bry_b = 255;
				byte bry_g = 255;
				byte bry_r = 255;
				
				if (x > -1) {
					if (x < width - 1) {
						if (y > -1) {
							tly_a = src[index + 3];
							tly_b = src[index + 2];
							tly_g = src[index + 1];
							tly_r = src[index];
							
							index += 4;
							
							try_a = src[index + 3];
							try_b = src[index + 2];
							try_g = src[index + 1];
							try_r = src[index];
							
							if (y < height - 1) {
								// Adding width × 4 moves the index down one row.
								index += width << 2;
								
								bry_a = src[index + 3];
								bry_b = src[index + 2];
								bry_g = src[index + 1];
								bry_r = src[index];
								
								index -= 4;
								
								bly_a = src[index + 3];
								bly_b = src[index + 2];
								bly_g = src[index + 1];
								bly_r = src[index];
							}
						} else {		// y = -1
							index += width << 2;
							
							bly_a = src[index + 3];
							bly_b = src[index + 2];
							bly_g = src[index + 1];
							bly_r = src[index];
							
							index += 4;
							
							bry_a = src[index + 3];
							bry_b = src[index + 2];
							bry_g = src[index + 1];
							bry_r = src[index];
						}
					} else {			// x = width - 1
						if (y > -1) {
							tly_a = src[index + 3];
							tly_b = src[index + 2];
							tly_g = src[index + 1];
							tly_r = src[index];
							
							if (y < height - 1) {
								index += width << 2;
								
								bly_a = src[index + 3];
								bly_b = src[index + 2];
								bly_g = src[index + 1];
								bly_r = src[index];
							}
						} else {		// y = -1
							index += width << 2;
							
							bly_a = src[index + 3];
							bly_b = src[index + 2];
							bly_g = src[index + 1];
							bly_r = src[index];
						}
					}
				} else {				// x = -1
					// For x = -1 the left column is off the image, so the index steps right to
					// column 0 before the right-hand neighbours are read.
					index += 4;
					
					if (y > -1) {
						try_a = src[index + 3];
						try_b = src[index + 2];
						try_g = src[index + 1];
						try_r = src[index];
						
						if (y < height - 1) {
							index += width << 2;
							
							bry_a = src[index + 3];
							bry_b = src[index + 2];
							bry_g = src[index + 1];
							bry_r = src[index];
						}
					} else {			// y = -1
						index += width << 2;
						
						bry_a = src[index + 3];
						bry_b = src[index + 2];
						bry_g = src[index + 1];
						bry_r = src[index];
					}
				}
				
				float inv_dx = 1.0f - dx;
				float inv_dy = 1.0f - dy;
				byte[] ret = new byte[4];
				
				// For example, at (1.5, 0) with an opaque left pixel and a transparent right one,
				// Alpha is 0.5 × 255 = 127.5, which is cast down to 127. Each colour channel then
				// equals the left pixel's, because the right pixel has zero weight.
				float Alpha = inv_dx * (inv_dy * tly_a + dy * bly_a) + dx * (inv_dy * try_a + dy * bry_a);
				if (Alpha != 0) {
					ret[3] = (byte)Alpha;
					ret[2] = (byte)((inv_dx * (inv_dy * tly_b * tly_a + dy * bly_b * bly_a) + dx * (inv_dy * try_b * try_a + dy * bry_b * bry_a)) / Alpha);
					ret[1] = (byte)((inv_dx * (inv_dy * tly_g * tly_a + dy * bly_g * bly_a) + dx * (inv_dy * try_g * try_a + dy * bry_g * bry_a)) / Alpha);
					ret[0] = (byte)((inv_dx * (inv_dy * tly_r * tly_a + dy * bly_r * bly_a) + dx * (inv_dy * try_r * try_a + dy * bry_r * bry_a)) / Alpha);
				}
				return ret;
			}
			return new byte[4];
		}
		
		public static byte[] Bicubic(byte[] src, PointF p, int width, int height)
		{
			// The cast truncates toward zero, so -0.5 gives x 0 rather than -1. The 4×4 window
			// covers columns and rows from x-1 to x+2.
			int x = (int)p.X;
			int y = (int)p.Y;
			float dx = p.X;
			float dy = p.Y;
			if (x > -3 && x <= width && y > -3 && y <= height) {
				int xe = x + 3;
				int ye = y + 3;
				float sumB = 0;
				float sumG = 0;
				float sumR = 0;
				float sumA = 0;
				for (int cy = y - 1; cy < ye; cy++) {
					for (int cx = x - 1; cx < xe; cx++) {
						float xBefore = Utils.Abs(cx - dx);
						float yBefore = Utils.Abs(cy - dy);
						
						float xBefore2 = xBefore * xBefore;
						float xBefore3 = xBefore2 * xBefore;
						float yBefore2 = yBefore * yBefore;
						float yBefore3 = yBefore2 * yBefore;
						
						// Cubic kernel with a = -1: 1 - 2t² + t³ up to distance 1, 4 - 8t + 5t² -
						// t³ from 1 to 2, and zero beyond that. The weight is the product of the
						// horizontal and vertical values and is negative between distances 1 and
						// 2.
						float speed = 0.0f;
						if (xBefore <= 1) {
							speed = 1 - 2 * xBefore2 + xBefore3;
						} else if (xBefore <= 2) {
							speed = 4 - 8 * xBefore + 5 * xBefore2 - xBefore3;
						}
						if (yBefore <= 1) {
							speed *= 1 - 2 * yBefore2 + yBefore3;
						} else if (yBefore <= 2) {
							speed *= 4 - 8 * yBefore + 5 * yBefore2 - yBefore3;
						} else {
							speed = 0.0f;
						}
						
						if (cx > -1 && cx < width && cy > -1 && cy < height) {
							int index = (cy * width + cx) << 2;
							float alpha = src[index + 3] * speed;
							if (alpha != 0) {
								sumB += src[index] * alpha;
								sumG += src[index + 1] * alpha;
								sumR += src[index + 2] * alpha;
								sumA += alpha;
							}
						}
					}
				}
				
				byte[] ret = new byte[4];
				// sumA, the summed weight times alpha, becomes the output alpha. Because of the
				// negative lobes it can differ from the plain sum of alphas.
				if (sumA != 0) {
					ret[0] = Utils.ToByte(sumB / sumA);
					ret[1] = Utils.ToByte(sumG / sumA);
					ret[2] = Utils.ToByte(sumR / sumA);
					ret[3] = Utils.ToByte(sumA);
				}
				return ret;
			}
			return new byte[4];
		}
		
		static byte[] Hermite(byte[] src, PointF p, int width, int height)
		{
			int x = Utils.Floor(p.X);
			int y = Utils.Floor(p.Y);
			if (x > -2 && x < width && y > -2 && y < height) {
				float sumA = 0;
				float sumR = 0;
				float sumG = 0;
				float sumB = 0;
				// Visits the 2×2 block made of the pixel at floor(p), the one to its right, and
				// the two below them.
				int cy = y;
				for (int i = 0; i < 2; i++) {
					int cx = x;
					for (int j = 0; j < 2; j++) {
						if (cy > -1 && cy < height && cx > -1 && cx < width) {
							float x_before = Utils.Abs(p.X - cx);
							float y_before = Utils.Abs(p.Y - cy);
							
							// The weight per axis is 2t³ - 3t² + 1. At p.X = 1.25, column 1 gets
							// 0.84375 and column 2 gets 0.15625, which sum to 1.
							float speed = 1.0f;
							if (x_before != 0) {
								speed = (2 * x_before - 3) * x_before * x_before + 1;
							}
							if (y_before != 0) {
								speed *= (2 * y_before - 3) * y_before * y_before + 1;
							}
							
							int index = (cy * width + cx) << 2;
							float alpha = src[index + 3] * speed;
							if (alpha != 0) {
								sumA += alpha;
								sumR += src[index + 2] * alpha;
								sumG += src[index + 1] * alpha;
								sumB += src[index] * alpha;
							}
						}
						cx++;
					}
					cy++;
				}
				
				byte[] ret = new byte[4];
				if (sumA != 0) {
					ret[0] = Utils.ToByte(sumB / sumA);
					ret[1] = Utils.ToByte(sumG / sumA);
					ret[2] = Utils.ToByte(sumR / sumA);
					ret[3] = Utils.ToByte(sumA);
				}
				return ret;
			}
			return new byte[4];
		}
	}
}
