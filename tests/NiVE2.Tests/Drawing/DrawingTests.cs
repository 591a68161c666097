/*
 * Unit tests of the drawing library: the BGRA byte layout of NBitmap, its conversion to Bitmap,
 * and swapping it out to a stream and back. They also check the Multiply and Screen blend
 * formulas, where a matrix places an image in BlendableGraphics, how FrameBlender averages a drawn
 * frame with an empty one, pixel interpolation, and the order and inversion of 3D and 4D matrices.
 */
using System.Drawing;
using System.IO;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using Xunit;

namespace NiVE2.Tests.Drawing
{
	public class DrawingTests
	{
		/// <summary>
		/// Four bytes per pixel, in the order blue, green, red, alpha, which is the order the later
		/// assertions read back.
		/// </summary>
		private static NBitmap Solid(int width, int height, byte b, byte g, byte r, byte a)
		{
			var image = new NBitmap(width, height);
			var data = image.GetData();
			for (int i = 0; i < data.Length; i += 4)
			{
				data[i] = b; data[i + 1] = g; data[i + 2] = r; data[i + 3] = a;
			}
			return image;
		}

		[Fact]
		public void NBitmapConvertsToBitmapAndSwapsBack()
		{
			var image = Solid(3, 2, 10, 20, 30, 255);
			// 4 * 4 + 2 is the red byte of pixel 4, which in a 3-wide image is x 1, y 1, so
			// GetPixel(1, 1) shows red 200 with the solid's green 20 and blue 10.
			image.GetData()[4 * 4 + 2] = 200;
			using (Bitmap bitmap = image.ToBitmap())
			{
				Assert.Equal(Color.FromArgb(255, 200, 20, 10), bitmap.GetPixel(1, 1));
				Assert.Equal(image.GetData(), new NBitmap(bitmap).GetData());
			}

			// The data is cloned before SwapOut so that after SwapIn it is compared with the
			// values as they were.
			var copy = image.GetData().Clone();
			var stream = new MemoryStream();
			image.SwapOut(stream);
			Assert.True(image.Swaped);
			image.SwapIn(new MemoryStream(stream.ToArray()));
			Assert.Equal(copy, image.GetData());
		}

		[Fact]
		public void BlendModesFollowTheirFormulas()
		{
			byte[] back = { 255, 128, 0, 255 };
			// Multiply: 255 * 128 / 255 = 128, 128 * 128 / 255 ≈ 64, and 0 stays 0, with alpha
			// kept at 255.
			Blend.Multiply(back, 128, 128, 128, 255, 0);
			Assert.Equal(new byte[] { 128, 64, 0, 255 }, back);

			back = new byte[] { 255, 128, 0, 255 };
			// Screen: 255 stays 255, 128 over 128 gives 255 - 127 * 127 / 255 ≈ 192, and 0 over
			// 128 gives 128.
			Blend.Screen(back, 128, 128, 128, 255, 0);
			Assert.Equal(new byte[] { 255, 192, 128, 255 }, back);
		}

		[Fact]
		public void DrawImagePutsThePixelWhereTheMatrixSays()
		{
			var canvas = new NBitmap(8, 8);
			var g = new BlendableGraphics(canvas);
			// The expected red pixels, x 3 to 4 and y 1 to 2, show that the scale by 2 applies
			// first and the translation by (3, 1) after it, unscaled.
			var m = new Matrix3D();
			m.Scale(2, 2);
			m.Translate(3, 1);
			g.Transform = m;
			// With interpolation off the edges stay hard, so every pixel outside the 2x2 block
			// must be exactly 0.
			g.Interpolation = false;
			g.DrawImage(Solid(1, 1, 0, 0, 255, 255), new PointF(0, 0));

			var data = canvas.GetData();
			for (int y = 0; y < 8; y++)
				for (int x = 0; x < 8; x++)
					Assert.Equal(x >= 3 && x < 5 && y >= 1 && y < 3 ? 255 : 0, data[(y * 8 + x) * 4 + 2]);
		}

		[Fact]
		public void FrameBlenderAveragesFrames()
		{
			var canvas = new NBitmap(2, 2);
			var blender = new FrameBlender(new BlendableGraphics(canvas));
			blender.DrawImage(Solid(2, 2, 0, 0, 200, 255), new PointF(0, 0));
			// One drawn frame and one empty frame are averaged: red stays 200 and alpha becomes
			// 255 / 2 = 127.
			blender.AddNullFrame();
			blender.Flush();
			Assert.Equal(new byte[] { 0, 0, 200, 127 }, new[] { canvas.GetData()[0], canvas.GetData()[1], canvas.GetData()[2], canvas.GetData()[3] });
		}

		[Fact]
		public void InterpolationSamplesBetweenPixels()
		{
			byte[] src = { 0, 0, 0, 255, 200, 200, 200, 255 };
			// Bilinear at x 0.5, halfway between 0 and 200, gives 100. Nearest neighbour at 1.2
			// takes pixel 1.
			Assert.Equal(new byte[] { 100, 100, 100, 255 }, InterpolationMethods.Bilinear(src, new PointF(0.5f, 0), 2, 1));
			Assert.Equal(new byte[] { 200, 200, 200, 255 }, InterpolationMethods.NearestNeighbor(src, new PointF(1.2f, 0), 2, 1));
		}

		[Fact]
		public void MatricesApplyInCallOrderAndInvertBack()
		{
			// (1, 0) is moved to (2, 0) and then rotated 90 degrees to (0, 2), so the calls apply
			// in order. The inverse maps it back to (1, 0).
			var m2 = new Matrix3D();
			m2.Translate(1, 0);
			m2.Rotate(90);
			PointF p = m2.GetPoint(1, 0);
			Assert.Equal(0, p.X, 4);
			Assert.Equal(2, p.Y, 4);
			m2.Invert();
			p = m2.GetPoint(p.X, p.Y);
			Assert.Equal(1, p.X, 4);
			Assert.Equal(0, p.Y, 4);

			var m4 = new Matrix4D();
			// The translation and the z scale bring (1, 0, 1) to (2, 0, 3) before the rotation;
			// the expected (3, 2, 0) is those coordinates permuted.
			m4.Translate(1, 0, 0);
			m4.Scale(1, 1, 3);
			m4.Rotate(0, 90, 90, true);
			Vertex v = m4.Transform(new Vertex(1, 0, 1));
			Assert.Equal(new[] { 3.0, 2, 0 }, new[] { v.X, v.Y, v.Z }, new Tolerance());
			m4.Invert();
			v = m4.Transform(v);
			Assert.Equal(new[] { 1.0, 0, 1 }, new[] { v.X, v.Y, v.Z }, new Tolerance());
		}

		/// <summary>
		/// GetHashCode returns 0 for every value, so only Equals, with its 1e-9 tolerance, decides
		/// a match.
		/// </summary>
		private class Tolerance : System.Collections.Generic.IEqualityComparer<double>
		{
			public bool Equals(double a, double b) { return System.Math.Abs(a - b) < 1e-9; }
			public int GetHashCode(double d) { return 0; }
		}
	}
}
