/*
 * Composites NBitmap images onto one base NBitmap: destination pixels are mapped back into the
 * source through an inverted matrix, and the fetched colour is mixed into the base by a selectable
 * blend delegate. Callers set Transform, BlendMethod, Clip and Interpolation, then call DrawImage,
 * FilteredDrawImage or Clear. DrawImage picks one of eight near-identical routines by three
 * switches: whether a clip is active, whether Parallel.CanMultiThreading allows row-parallel work,
 * and whether bilinear sampling is on. FilteredDrawImage first pads a copy of the source and
 * Gaussian-blurs it, by an amount derived from how far the transform shrinks the image, then draws
 * that copy through DrawImage. Every routine treats pixels as four bytes in B, G, R, A order, and
 * a destination pixel whose alpha is zero is overwritten with Blend.Replace instead of the chosen
 * blend.
 */
using System;
using System.Drawing;
using NiVE2.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.Drawing.Drawing2D
{
	///<summary>ブレンド描画するクラスです。</summary>
	public class BlendableGraphics
	{
		/// <summary>
		/// Reference matrix for the fast path: when the translated inverse transform equals it, the
		/// unclipped draws skip per-pixel mapping and use the DrawImageNoneTranslate routines.
		/// </summary>
		private static readonly Matrix3D identity = new Matrix3D();

		/// <summary>
		/// Last number given to the BlendMethod setter. The getter returns it even when it was
		/// outside 0..23 and the delegate was left unchanged.
		/// </summary>
		private int methodNum;
		/// <summary>
		/// True when Clip is smaller than the base image. It selects the DrawClipped routines and
		/// the rectangle branch of Clear.
		/// </summary>
		private bool clipped;
		/// <summary>
		/// Base image size, captured once in the constructor. It bounds the unclipped destination
		/// loops and the clamping in Clip.
		/// </summary>
		private Size s = new Size();
		/// <summary>
		/// Destination rectangle in base-image pixels, kept inside the base image by the Clip
		/// setter.
		/// </summary>
		private Rectangle clip = new Rectangle();
		/// <summary>
		/// Inverse of the matrix given to Transform, so GetPoint turns a destination pixel into the
		/// source coordinate it samples.
		/// </summary>
		private Matrix3D m;
		/// <summary>
		/// Base image that every draw and Clear writes into, through its Data array.
		/// </summary>
		private NBitmap img;
		/// <summary>
		/// Active blend delegate, called with the destination array, source R, G, B, source alpha
		/// and the destination byte offset.
		/// </summary>
		private BlendMethod blendMethod;

		private static Converter<float, byte> bv;
		private static Converter<float, byte> bw;

		/// <summary>
		/// When true, non-identity mappings use bilinear sampling of four neighbours; when false,
		/// the nearest pixel found by flooring.
		/// </summary>
		private bool interpolation = true;

		///<summary>BlendableGraphicsの新しいインスタンスを初期化します。</summary>
		///<param name="image">基となる画像。</param>
		public BlendableGraphics(NBitmap image)
		{
			// Rejecting empty bases here keeps s positive, which the clip clamping and the
			// full-image loops rely on.
			if (image == null)
				throw new ArgumentNullException("image");
			if (image.Width <= 0 || image.Height <= 0)
				throw new ArgumentException("Empty Image.");

			this.s = image.Size;
			this.img = image;
			// Normal matches methodNum's default of 0, so the getter and the delegate agree before
			// the setter is first used.
			this.blendMethod = new BlendMethod(Blend.Normal);
			this.m = new Matrix3D();
			// The default clip covers the whole image, so clipped stays false and the unclipped
			// routines are used.
			this.clip = new Rectangle(new Point(), this.s);
		}

		///<summary>描画の補間を行うかどうかを取得または設定します。</summary>
		public bool Interpolation
		{
			get { return interpolation; }
			set { interpolation = value; }
		}

		///<summary>ブレンド方法を表す番号を取得または設定します。範囲外の番号ではブレンド方法は変更されません。</summary>
		public int BlendMethod
		{
			get
			{
				return this.methodNum;
			}
			set
			{
				// The number is stored before the switch. An out-of-range value such as 30 hits
				// the default branch, keeps the previous delegate, and is still reported by the
				// getter.
				this.methodNum = value;
				switch (value)
				{
					default:
						break;
					case 0:
						this.blendMethod = new BlendMethod(Blend.Normal);
						break;
					case 1:
						this.blendMethod = new BlendMethod(Blend.Replace);
						break;
					case 2:
						this.blendMethod = new BlendMethod(Blend.Add);
						break;
					case 3:
						this.blendMethod = new BlendMethod(Blend.Subtract);
						break;
					case 4:
						this.blendMethod = new BlendMethod(Blend.Multiply);
						break;
					case 5:
						this.blendMethod = new BlendMethod(Blend.Screen);
						break;
					case 6:
						this.blendMethod = new BlendMethod(Blend.Overlay);
						break;
					case 7:
						this.blendMethod = new BlendMethod(Blend.HardLight);
						break;
					case 8:
						this.blendMethod = new BlendMethod(Blend.SoftLight);
						break;
					case 9:
						this.blendMethod = new BlendMethod(Blend.VividLight);
						break;
					case 10:
						this.blendMethod = new BlendMethod(Blend.LinearLight);
						break;
					case 11:
						this.blendMethod = new BlendMethod(Blend.PinLight);
						break;
					case 12:
						this.blendMethod = new BlendMethod(Blend.ColorDodge);
						break;
					case 13:
						this.blendMethod = new BlendMethod(Blend.LinearDodge);
						break;
					case 14:
						this.blendMethod = new BlendMethod(Blend.ColorBurn);
						break;
					case 15:
						this.blendMethod = new BlendMethod(Blend.LinearBurn);
						break;
					case 16:
						this.blendMethod = new BlendMethod(Blend.Darken);
						break;
					case 17:
						this.blendMethod = new BlendMethod(Blend.Lighten);
						break;
					case 18:
						this.blendMethod = new BlendMethod(Blend.Difference);
						break;
					case 19:
						this.blendMethod = new BlendMethod(Blend.Exclusion);
						break;
					case 20:
						this.blendMethod = new BlendMethod(Blend.Hue);
						break;
					case 21:
						this.blendMethod = new BlendMethod(Blend.Saturation);
						break;
					case 22:
						this.blendMethod = new BlendMethod(Blend.Color);
						break;
					case 23:
						this.blendMethod = new BlendMethod(Blend.Luminance);
						break;
				}
			}
		}

		///<summary>描画を行う領域を取得または設定します。外部からの指定された値は画像内に丸められ、XYともに小さい場合は0、WHともに大きい場合は基となる画像の大きさと一致するものとします。幅と高さが負の値ならば0とします。既定値は基となる画像のサイズです。</summary>
		public Rectangle Clip
		{
			get { return this.clip; }
			set
			{
				// Worked example on a 100x50 base with value (-10, 20, 200, 40): X becomes 0 and Y
				// stays 20. Right is 200 > 100, so Width becomes 100; Bottom is 60 > 50, so Height
				// becomes 30. The result is (0, 20, 100, 30).
				var r = value;
				// X and Y may equal the image size, which yields a zero-width or zero-height clip
				// that draws nothing.
				r.X = Math.Min(Math.Max(r.X, 0), this.s.Width);
				r.Y = Math.Min(Math.Max(r.Y, 0), this.s.Height);

				r.Width = Math.Max(r.Width, 0);
				r.Height = Math.Max(r.Height, 0);

				// Width and height are trimmed after the origin is clamped, so the rectangle never
				// extends past the right or bottom edge.
				if (r.Right > this.s.Width)
					r.Width = this.s.Width - r.X;

				if (r.Bottom > this.s.Height)
					r.Height = this.s.Height - r.Y;

				this.clip = r;
				// A full-size clip can only occur at origin 0, because any positive X or Y would
				// have forced a trim. So clipped is false exactly when the clip covers the whole
				// image.
				this.clipped = r.Width != this.s.Width || r.Height != this.s.Height;
			}
		}

		///<summary>Matrix3Dを表す値を取得または設定します。</summary>
		public Matrix3D Transform
		{
			get { return this.m.Clone(); }
			set
			{
				// The inverse is stored because every draw routine works backwards, from a
				// destination pixel to the source coordinate.
				this.m = value.Clone();
				this.m.Invert();
			}
		}

		///<summary>クリッピングが有効かどうかを表す値を取得します。</summary>
		internal bool EnableClip
		{
			get { return this.clipped; }
		}

		///<summary>基となる画像を取得します。</summary>
		internal NBitmap Image
		{
			get { return this.img; }
		}

		///<summary>基となる画像のサイズを取得します。</summary>
		internal Size Size
		{
			get { return this.s; }
		}

		///<summary>ブレンド方法を取得します。</summary>
		internal BlendMethod Method
		{
			get { return this.blendMethod; }
		}

		///<summary>変形の度合いに応じてガウスぼかしを行った画像を描画します。</summary>
		///<param name="image">描画する画像。</param>
		///<param name="point">PointF構造体。画像の描画位置を指定します。</param>
		public void FilteredDrawImage(NBitmap image, PointF point)
		{
			// A Swaped image is refused up front for both the source and the base, before any
			// pixel data is requested.
			if (image.Swaped)
				throw new ArgumentException("Image is swaped");
			if (this.img.Swaped)
				throw new InvalidOperationException("Base image is swaped");
			// An empty source draws nothing and is not an error.
			if (image.Width <= 0 || image.Height <= 0)
				return;

			if (Parallel.CanMultiThreading)
				this.FilteredDrawImageMT(image, point);
			else
				this.FilteredDrawImageST(image, point);
		}

		///<summary>画像を描画します。</summary>
		///<param name="image">描画する画像。</param>
		///<param name="point">PointF構造体。画像の描画位置を指定します。</param>
		public void DrawImage(NBitmap image, PointF point)
		{
			if (image.Swaped)
				throw new ArgumentException("Image is swaped");
			if (this.img.Swaped)
				throw new InvalidOperationException("Base image is swaped");
			if (image.Width <= 0 || image.Height <= 0)
				return;

			// Eight-way dispatch by clipping, threading and interpolation. Only the unclipped
			// routines check for the identity fast path.
			if (this.clipped)
			{
				if (Parallel.CanMultiThreading)
				{
					if (this.interpolation)
						this.DrawClippedImageInterpolationMT(image, point);
					else
						this.DrawClippedImageNonInterpolationMT(image, point);
				}
				else
				{
					if (this.interpolation)
						this.DrawClippedImageInterpolationST(image, point);
					else
						this.DrawClippedImageNonInterpolationST(image, point);
				}
			}
			else
			{
				if (Parallel.CanMultiThreading)
				{
					if (this.interpolation)
						this.DrawImageInterpolationMT(image, point);
					else
						this.DrawImageNonInterpolationMT(image, point);
				}
				else
				{
					if (this.interpolation)
						this.DrawImageInterpolationST(image, point);
					else
						this.DrawImageNonInterpolationST(image, point);
				}
			}
		}

		/// <summary>
		/// Single-threaded filtered draw. The blur strength follows how many source pixels one
		/// destination pixel spans, so shrunken images are softened before sampling.
		/// </summary>
		private void FilteredDrawImageST(NBitmap image, PointF point)
		{
			// Mapping the destination unit steps (0,0), (1,0) and (0,1) through the inverse matrix
			// gives the source-space size of one destination pixel along each axis.
			var p1 = this.m.GetPoint(0, 0);
			var p2 = this.m.GetPoint(1, 0);
			var p3 = this.m.GetPoint(0, 1);

			// Example: drawing at quarter scale maps a one-pixel step to about 4 source pixels, so
			// wzone is 4. At normal or enlarged scale the distance is at most 1.
			var wzone = Utils.Abs((float)Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y)));
			var hzone = Utils.Abs((float)Math.Sqrt((p1.X - p3.X) * (p1.X - p3.X) + (p1.Y - p3.Y) * (p1.Y - p3.Y)));

			// Distances of 1 or less (no shrinking) disable blurring on that axis. The cap of 16
			// limits the kernel size.
			if (wzone <= 1)
				wzone = 0;
			else
				if (wzone > 16)
					wzone = 16;

			if (hzone <= 1)
				hzone = 0;
			else
				if (hzone > 16)
					hzone = 16;

			// Halving gives the sigma passed to GaussianBlur. In the quarter-scale example wzone
			// becomes 2, and the largest possible value is 8.
			wzone *= .5f;
			hzone *= .5f;

			// When neither axis needs blurring, the method falls through to a plain DrawImage at
			// the end.
			if (wzone > 0 || hzone > 0)
			{
				var pixels = image.GetData();

				// The padding is the blur radius rounded up, e.g. 2.5 gives 3, so blurred colour
				// can spread outside the original edges.
				var wPadding = Utils.Ceiling(wzone);
				var hPadding = Utils.Ceiling(hzone);

				// The temporary bitmap's byte size (padded width × padded height × 4) is reserved
				// from the cache manager and locked while the copy exists. It is unlocked after
				// the using block disposes the bitmap.
				var memoryHandler = new NiVE2.Utils.Cache.LockTemporalCache((long)(image.Width + wPadding * 2) * (long)(image.Height + hPadding * 2) * 4);
				memoryHandler.Lock();
				using (var temp = new NBitmap(image.Width + wPadding * 2, image.Height + hPadding * 2))
				{
					var tempPixels = temp.GetData();
					var leftBase = 0 + wPadding;
					var topBase = 0 + hPadding;
					var bottomBase = image.Height + hPadding;

					// Number of bytes in one source row. The copy reads the source sequentially
					// through i, treating its rows as exactly Width × 4 bytes long.
					var wCount = image.Width << 2;

					var i = 0;
					for (var y = topBase; y < bottomBase; y++)
					{
						// Byte offset of the first inner pixel of row y in the padded buffer. The
						// padded border columns are skipped on each row and left as the new bitmap
						// holds them.
						var t = (y * temp.Width + leftBase) << 2;
						for (var x = 0; x < wCount; x++)
						{
							tempPixels[t++] = pixels[i++];
						}
					}

					// The blur writes its result back into tempPixels. Transparent padding lets
					// alpha fall off smoothly across the border.
					this.GaussianBlur(tempPixels, wzone, hzone, temp.Width, temp.Height);

					// The draw position is moved back by the padding on each axis to account for
					// the border added around the copied pixels. For example, padding 3 at point
					// (10, 5) draws temp at (7, 2).
					this.DrawImage(temp, new PointF(point.X - wPadding, point.Y - hPadding));
				}
				memoryHandler.Unlock();
				return;
			}

			this.DrawImage(image, point);
		}

		/// <summary>
		/// Same steps as FilteredDrawImageST, except that the blur runs row-parallel in
		/// GaussianBlurMT. The copy into the padded buffer stays sequential.
		/// </summary>
		private void FilteredDrawImageMT(NBitmap image, PointF point)
		{
			var p1 = this.m.GetPoint(0, 0);
			var p2 = this.m.GetPoint(1, 0);
			var p3 = this.m.GetPoint(0, 1);

			var wzone = Utils.Abs((float)Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y)));
			var hzone = Utils.Abs((float)Math.Sqrt((p1.X - p3.X) * (p1.X - p3.X) + (p1.Y - p3.Y) * (p1.Y - p3.Y)));

			if (wzone <= 1)
				wzone = 0;
			else
				if (wzone > 16)
					wzone = 16;
			
			if (hzone <= 1)
				hzone = 0;
			else
				if (hzone > 16)
					hzone = 16;

			wzone *= .5f;
			hzone *= .5f;

			if (wzone > 0 || hzone > 0)
			{
				var pixels = image.GetData();

				var wPadding = Utils.Ceiling(wzone);
				var hPadding = Utils.Ceiling(hzone);

				var memoryHandler = new NiVE2.Utils.Cache.LockTemporalCache((long)(image.Width + wPadding * 2) * (long)(image.Height + hPadding * 2) * 4);
				memoryHandler.Lock();
				using (var temp = new NBitmap(image.Width + wPadding * 2, image.Height + hPadding * 2))
				{
					var tempPixels = temp.GetData();
					var leftBase = 0 + wPadding;
					var topBase = 0 + hPadding;
					var bottomBase = image.Height + hPadding;

					var wCount = image.Width << 2;

					int j, i;
					for (j = topBase, i = 0; j < bottomBase; j++)
					{
						var t = (j * temp.Width + leftBase) << 2;
						for (var x = 0; x < wCount; x++)
						{
							tempPixels[t++] = pixels[i++];
						}
					}

					// Only the blur is parallelised here. The padded copy above and the DrawImage
					// call below are the same as in the single-threaded path.
					this.GaussianBlurMT(tempPixels, wzone, hzone, temp.Width, temp.Height);

					this.DrawImage(temp, new PointF(point.X - wPadding, point.Y - hPadding));
				}
				memoryHandler.Unlock();
				return;
			}

			this.DrawImage(image, point);
		}

		/// <summary>
		/// Unclipped bilinear draw: every base pixel is mapped back into the source and a 2x2
		/// neighbourhood is mixed, weighted by fractional position and by alpha.
		/// </summary>
		private void DrawImageInterpolationST(NBitmap image, PointF point)
		{
			// The translation is applied to a copy, so m stays untouched for the next draw call.
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			// When the combined mapping is exactly the identity, sampling is unnecessary, and the
			// overlapping region is blended pixel for pixel.
			if (BlendableGraphics.identity.Equals(tm))
			{
				this.DrawImageNoneTranslateST(image);
				return;
			}

			int width = image.Width;
			int height = image.Height;
			// ss is the source row stride in bytes. minw and minh are the last valid column and
			// row.
			int ss = width << 2;
			int minh = height - 1;
			int minw = width - 1;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			for (int y = 0; y < this.s.Height; y++)
			{
				for (int x = 0; x < this.s.Width; x++)
				{
					var g = tm.GetPoint(x, y);

					///変換した位置
					var c = (y * this.s.Width + x) << 2;

					// A pixel that maps exactly onto itself is read directly in the branch further
					// down. All others go through interpolation.
					if (g.X != x || g.Y != y)
					{
						///切り捨て
						var tx = Utils.Floor(g.X);
						var ty = Utils.Floor(g.Y);

						///色の取得に使う基準画像のインデックス
						var s = (ty * width + tx) << 2;

						// tx and ty may be -1, so destination pixels just left of or above the
						// source still take a partial contribution from the edge pixels. This
						// softens the borders instead of cutting them hard.
						if (tx > -2 && tx < width && ty > -2 && ty < height)
						{
							// lw and uw are the fractional offsets inside the 2x2 cell. For g =
							// (2.25, 3.5): tx = 2, ty = 3, lw = 0.25, uw = 0.5.
							var lw = g.X - tx;
							var uw = g.Y - ty;

							// Neighbours outside the source keep alpha 0. Their colour of 255 is
							// always multiplied by that zero alpha, so it never reaches the
							// result. The neighbour layout is: a is top-left, a2 top-right, a3
							// bottom-right, a4 bottom-left.
							var a = 0.0f;
							var r = 255.0f;
							var g2 = 255.0f;
							var b = 255.0f;

							var a2 = 0.0f;
							var r2 = 255.0f;
							var g22 = 255.0f;
							var b2 = 255.0f;

							var a3 = 0.0f;
							var r3 = 255.0f;
							var g23 = 255.0f;
							var b3 = 255.0f;

							var a4 = 0.0f;
							var r4 = 255.0f;
							var g24 = 255.0f;
							var b4 = 255.0f;

							// Each branch reads only the neighbours inside the source. An interior
							// cell reads all four; the last column reads only the left pair; tx ==
							// -1 reads only the right pair.
							if (tx > -1)
							{
								if (tx < minw)
								{
									if (ty > -1)
									{
										a = src[s + 3];
										r = src[s + 2];
										g2 = src[s + 1];
										b = src[s + 0];
										s += 4;
										a2 = src[s + 3];
										r2 = src[s + 2];
										g22 = src[s + 1];
										b2 = src[s + 0];

										if (ty < minh)
										{
											s += ss;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
											s -= 4;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
									else
									{
										// For ty == -1, s starts one row above the image, and
										// adding ss lands on row 0, where only the bottom
										// neighbours exist. With tx == minw, s starts at -4 and
										// ends at the last pixel of row 0.
										s += ss;
										a4 = src[s + 3];
										r4 = src[s + 2];
										g24 = src[s + 1];
										b4 = src[s + 0];
										s += 4;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}
								else
								{
									if (ty > -1)
									{
										a = src[s + 3];
										r = src[s + 2];
										g2 = src[s + 1];
										b = src[s + 0];

										if (ty < minh)
										{
											s += ss;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
									else
									{
										s += ss;
										a4 = src[s + 3];
										r4 = src[s + 2];
										g24 = src[s + 1];
										b4 = src[s + 0];
									}
								}
							}
							else
							{
								// For tx == -1, the index is shifted one pixel right onto column
								// 0. With ty also -1, s goes from -(width + 1) × 4 to 0 after both
								// steps.
								s += 4;
								if (ty > -1)
								{
									a2 = src[s + 3];
									r2 = src[s + 2];
									g22 = src[s + 1];
									b2 = src[s + 0];

									if (ty < minh)
									{
										s += ss;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}
								else
								{
									s += ss;
									a3 = src[s + 3];
									r3 = src[s + 2];
									g23 = src[s + 1];
									b3 = src[s + 0];
								}
							}

							var o = 1 - lw;
							var t = 1 - uw;

							// u is the bilinear blend of the four alphas. Example with o = 0.75, t
							// = 0.5, a = a4 = 255 and a2 = a3 = 0: u = 0.75 × 255 = 191.25, and
							// the cast to byte gives 191.
							var u = o * (t * a + uw * a4) + lw * (t * a2 + uw * a3);

							// A result with no coverage leaves the destination pixel untouched.
							if (u > 0)
							{
								// Colours are summed premultiplied by alpha and then divided by u,
								// so transparent neighbours do not darken the edges. In the
								// example, nr is the plain average of r and r4.
								var nr = (byte)((o * (t * r * a + uw * r4 * a4) + lw * (t * r2 * a2 + uw * r3 * a3)) / u);
								var ng = (byte)((o * (t * g2 * a + uw * g24 * a4) + lw * (t * g22 * a2 + uw * g23 * a3)) / u);
								var nb = (byte)((o * (t * b * a + uw * b4 * a4) + lw * (t * b2 * a2 + uw * b3 * a3)) / u);

								// Blend modes run only against a destination that already has
								// alpha. A fully transparent destination simply receives the new
								// pixel through Replace.
								if (data[c + 3] != 0)
									this.blendMethod(data, nr, ng, nb, (byte)u, c);
								else
									Blend.Replace(data, nr, ng, nb, (byte)u, c);
							}
						}
						continue;
					}

					// Identity-at-this-pixel path. The bounds test is needed because the base
					// image can be larger than the source.
					if (x < width && y < height)
					{
						var s = (int)(g.X + g.Y * width) << 2;
						var alpha = src[s + 3];
						if (alpha > 0)
						{
							if (data[c + 3] != 0)
								this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
							else
								Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Unclipped nearest-pixel draw. Unlike the bilinear version, only pixels whose floored
		/// coordinate lies inside the source, from 0 to width-1, contribute.
		/// </summary>
		private void DrawImageNonInterpolationST(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			if (BlendableGraphics.identity.Equals(tm))
			{
				this.DrawImageNoneTranslateST(image);
				return;
			}

			int width = image.Width;
			int height = image.Height;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			for (int y = 0; y < s.Height; y++)
			{
				for (int x = 0; x < s.Width; x++)
				{
					var g = tm.GetPoint(x, y);

					///変換した位置
					var c = (y * s.Width + x) << 2;

					if (g.X != x || g.Y != y)
					{
						///切り捨て
						var tx = Utils.Floor(g.X);
						var ty = Utils.Floor(g.Y);

						///色の取得に使う基準画像のインデックス
						var s = (ty * width + tx) << 2;

						// The strict lower bound of -1 here, against -2 in the bilinear routines,
						// means no partial edge pixels are drawn.
						if (tx > -1 && tx < width && ty > -1 && ty < height)
						{
							byte a = src[s + 3];
							if (a > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], a, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], a, c);
							}
						}
						continue;
					}

					if (x < width && y < height)
					{
						var s = (int)(g.X + g.Y * width) << 2;
						var alpha = src[s + 3];
						if (alpha > 0)
						{
							if (data[c + 3] != 0)
								this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
							else
								Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
						}
					}
				}
			}
		}

		/// <summary>
		/// Clipped bilinear draw. It works like DrawImageInterpolationST but visits only clip rows
		/// and columns, and it has no identity fast path.
		/// </summary>
		private void DrawClippedImageInterpolationST(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);

			int width = image.Width;
			int height = image.Height;
			int ss = width << 2;
			int minh = height - 1;
			int minw = width - 1;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			// The destination index c still uses the full base width s.Width, because the clip is
			// expressed in base-image pixels.
			for (int y = clip.Top; y < clip.Bottom; y++)
			{
				for (int x = clip.Left; x < clip.Right; x++)
				{
					var g = tm.GetPoint(x, y);

					///変換した位置
					var c = (y * s.Width + x) << 2;

					if (g.X != x || g.Y != y)
					{
						///切り捨て
						var tx = Utils.Floor(g.X);
						var ty = Utils.Floor(g.Y);

						///色の取得に使う基準画像のインデックス
						var s = (ty * width + tx) << 2;

						if (tx > -2 && tx < width && ty > -2 && ty < height)
						{
							var lw = g.X - tx;
							var uw = g.Y - ty;

							var a = 0.0f;
							var r = 255.0f;
							var g2 = 255.0f;
							var b = 255.0f;

							var a2 = 0.0f;
							var r2 = 255.0f;
							var g22 = 255.0f;
							var b2 = 255.0f;

							var a3 = 0.0f;
							var r3 = 255.0f;
							var g23 = 255.0f;
							var b3 = 255.0f;

							var a4 = 0.0f;
							var r4 = 255.0f;
							var g24 = 255.0f;
							var b4 = 255.0f;

							if (tx > -1)
							{
								if (tx < minw)
								{
									if (ty > -1)
									{
										a = src[s + 3];
										r = src[s + 2];
										g2 = src[s + 1];
										b = src[s + 0];
										s += 4;
										a2 = src[s + 3];
										r2 = src[s + 2];
										g22 = src[s + 1];
										b2 = src[s + 0];

										if (ty < minh)
										{
											s += ss;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
											s -= 4;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
									else
									{
										s += ss;
										a4 = src[s + 3];
										r4 = src[s + 2];
										g24 = src[s + 1];
										b4 = src[s + 0];
										s += 4;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}
								else
								{
									if (ty > -1)
									{
										a = src[s + 3];
										r = src[s + 2];
										g2 = src[s + 1];
										b = src[s + 0];

										if (ty < minh)
										{
											s += ss;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
									else
									{
										s += ss;
										a4 = src[s + 3];
										r4 = src[s + 2];
										g24 = src[s + 1];
										b4 = src[s + 0];
									}
								}
							}
							else
							{
								s += 4;
								if (ty > -1)
								{
									a2 = src[s + 3];
									r2 = src[s + 2];
									g22 = src[s + 1];
									b2 = src[s + 0];

									if (ty < minh)
									{
										s += ss;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}
								else
								{
									s += ss;
									a3 = src[s + 3];
									r3 = src[s + 2];
									g23 = src[s + 1];
									b3 = src[s + 0];
								}
							}

							var o = 1 - lw;
							var t = 1 - uw;

							var u = o * (t * a + uw * a4) + lw * (t * a2 + uw * a3);

							if (u > 0)
							{
								var nr = (byte)((o * (t * r * a + uw * r4 * a4) + lw * (t * r2 * a2 + uw * r3 * a3)) / u);
								var ng = (byte)((o * (t * g2 * a + uw * g24 * a4) + lw * (t * g22 * a2 + uw * g23 * a3)) / u);
								var nb = (byte)((o * (t * b * a + uw * b4 * a4) + lw * (t * b2 * a2 + uw * b3 * a3)) / u);

								if (data[c + 3] != 0)
									this.blendMethod(data, nr, ng, nb, (byte)u, c);
								else
									Blend.Replace(data, nr, ng, nb, (byte)u, c);
							}
						}
						continue;
					}

					if (x < width && y < height)
					{
						var s = (int)(g.X + g.Y * width) << 2;
						var alpha = src[s + 3];
						if (alpha > 0)
						{
							if (data[c + 3] != 0)
								this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
							else
								Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Clipped nearest-pixel draw, restricted to the clip rectangle. Sampling is the same as in
		/// DrawImageNonInterpolationST.
		/// </summary>
		private void DrawClippedImageNonInterpolationST(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			
			int width = image.Width;
			int height = image.Height;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			for (int y = clip.Top; y < clip.Bottom; y++)
			{
				for (int x = clip.Left; x < clip.Right; x++)
				{
					var g = tm.GetPoint(x, y);

					///変換した位置
					var c = (y * s.Width + x) << 2;

					if (g.X != x || g.Y != y)
					{
						///切り捨て
						var tx = Utils.Floor(g.X);
						var ty = Utils.Floor(g.Y);

						///色の取得に使う基準画像のインデックス
						var s = (ty * width + tx) << 2;

						if (tx > -1 && tx < width && ty > -1 && ty < height)
						{
							byte a = src[s + 3];
							if (a > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], a, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], a, c);
							}
						}
						continue;
					}

					if (x < width && y < height)
					{
						var s = (int)(g.X + g.Y * width) << 2;
						var alpha = src[s + 3];
						if (alpha > 0)
						{
							if (data[c + 3] != 0)
								this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
							else
								Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
						}
					}
				}
			}
		}

		/// <summary>
		/// Row-parallel form of DrawImageInterpolationST. Each row y writes only the destination
		/// bytes at offsets derived from y, so no two rows write the same pixel.
		/// </summary>
		private void DrawImageInterpolationMT(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			if (BlendableGraphics.identity.Equals(tm))
			{
				this.DrawImageNoneTranslateMT(image);
				return;
			}

			int width = image.Width;
			int height = image.Height;
			// baseSource plays the role of ss in the single-threaded version: the source row
			// stride in bytes.
			int baseSource = width << 2;
			int minh = height - 1;
			int minw = width - 1;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			Parallel.For(0, s.Height,
				(int y) =>
				{
					for (int x = 0; x < s.Width; x++)
					{
						var g = tm.GetPoint(x, y);

						///変換した位置
						var c = (y * s.Width + x) << 2;

						if (g.X != x || g.Y != y)
						{
							///切り捨て
							var tx = Utils.Floor(g.X);
							var ty = Utils.Floor(g.Y);

							///色の取得に使う基準画像のインデックス
							var s = (ty * width + tx) << 2;

							if (tx > -2 && tx < width && ty > -2 && ty < height)
							{
								var lw = g.X - tx;
								var uw = g.Y - ty;

								var a = 0.0f;
								var r = 255.0f;
								var g2 = 255.0f;
								var b = 255.0f;

								var a2 = 0.0f;
								var r2 = 255.0f;
								var g22 = 255.0f;
								var b2 = 255.0f;

								var a3 = 0.0f;
								var r3 = 255.0f;
								var g23 = 255.0f;
								var b3 = 255.0f;

								var a4 = 0.0f;
								var r4 = 255.0f;
								var g24 = 255.0f;
								var b4 = 255.0f;

								if (tx > -1)
								{
									if (tx < minw)
									{
										if (ty > -1)
										{
											a = src[s + 3];
											r = src[s + 2];
											g2 = src[s + 1];
											b = src[s + 0];
											s += 4;
											a2 = src[s + 3];
											r2 = src[s + 2];
											g22 = src[s + 1];
											b2 = src[s + 0];

											if (ty < minh)
											{
												s += baseSource;
												a3 = src[s + 3];
												r3 = src[s + 2];
												g23 = src[s + 1];
												b3 = src[s + 0];
												s -= 4;
												a4 = src[s + 3];
												r4 = src[s + 2];
												g24 = src[s + 1];
												b4 = src[s + 0];
											}
										}
										else
										{
											s += baseSource;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
											s += 4;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
										}
									}
									else
									{
										if (ty > -1)
										{
											a = src[s + 3];
											r = src[s + 2];
											g2 = src[s + 1];
											b = src[s + 0];

											if (ty < minh)
											{
												s += baseSource;
												a4 = src[s + 3];
												r4 = src[s + 2];
												g24 = src[s + 1];
												b4 = src[s + 0];
											}
										}
										else
										{
											s += baseSource;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
								}
								else
								{
									s += 4;
									if (ty > -1)
									{
										a2 = src[s + 3];
										r2 = src[s + 2];
										g22 = src[s + 1];
										b2 = src[s + 0];

										if (ty < minh)
										{
											s += baseSource;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
										}
									}
									else
									{
										s += baseSource;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}

								var o = 1 - lw;
								var t = 1 - uw;

								var u = o * (t * a + uw * a4) + lw * (t * a2 + uw * a3);

								if (u > 0)
								{
									var nr = (byte)((o * (t * r * a + uw * r4 * a4) + lw * (t * r2 * a2 + uw * r3 * a3)) / u);
									var ng = (byte)((o * (t * g2 * a + uw * g24 * a4) + lw * (t * g22 * a2 + uw * g23 * a3)) / u);
									var nb = (byte)((o * (t * b * a + uw * b4 * a4) + lw * (t * b2 * a2 + uw * b3 * a3)) / u);

									if (data[c + 3] != 0)
										this.blendMethod(data, nr, ng, nb, (byte)u, c);
									else
										Blend.Replace(data, nr, ng, nb, (byte)u, c);
								}
							}
							continue;
						}

						if (x < width && y < height)
						{
							var s = (int)(g.X + g.Y * width) << 2;
							var alpha = src[s + 3];
							if (alpha > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
							}
						}
					}
				}
			);
		}
		
		/// <summary>
		/// Row-parallel form of DrawImageNonInterpolationST, with the same identity fast path
		/// through DrawImageNoneTranslateMT.
		/// </summary>
		private void DrawImageNonInterpolationMT(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			if (BlendableGraphics.identity.Equals(tm))
			{
				this.DrawImageNoneTranslateMT(image);
				return;
			}

			int width = image.Width;
			int height = image.Height;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			Parallel.For(0, s.Height,
				(int y) =>
				{
					for (int x = 0; x < s.Width; x++)
					{
						var g = tm.GetPoint(x, y);

						///変換した位置
						var c = (y * s.Width + x) << 2;

						if (g.X != x || g.Y != y)
						{
							///切り捨て
							var tx = Utils.Floor(g.X);
							var ty = Utils.Floor(g.Y);

							///色の取得に使う基準画像のインデックス
							var s = (ty * width + tx) << 2;

							if (tx > -1 && tx < width && ty > -1 && ty < height)
							{
								byte a = src[s + 3];
								if (a > 0)
								{
									if (data[c + 3] != 0)
										this.blendMethod(data, src[s + 2], src[s + 1], src[s], a, c);
									else
										Blend.Replace(data, src[s + 2], src[s + 1], src[s], a, c);
								}
							}
							continue;
						}

						if (x < width && y < height)
						{
							var s = (int)(g.X + g.Y * width) << 2;
							var alpha = src[s + 3];
							if (alpha > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
							}
						}
					}
				}
			);
		}
		
		/// <summary>
		/// Row-parallel form of DrawClippedImageInterpolationST. The parallel range is the clip's
		/// Top to Bottom rather than the whole image.
		/// </summary>
		private void DrawClippedImageInterpolationMT(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);

			int width = image.Width;
			int height = image.Height;
			int baseSource = width << 2;
			int minh = height - 1;
			int minw = width - 1;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			Parallel.For(clip.Top, clip.Bottom,
				(int y) =>
				{
					for (int x = clip.Left; x < clip.Right; x++)
					{
						var g = tm.GetPoint(x, y);

						///変換した位置
						var c = (y * s.Width + x) << 2;

						if (g.X != x || g.Y != y)
						{
							///切り捨て
							var tx = Utils.Floor(g.X);
							var ty = Utils.Floor(g.Y);

							///色の取得に使う基準画像のインデックス
							var s = (ty * width + tx) << 2;

							if (tx > -2 && tx < width && ty > -2 && ty < height)
							{
								var lw = g.X - tx;
								var uw = g.Y - ty;

								var a = 0.0f;
								var r = 255.0f;
								var g2 = 255.0f;
								var b = 255.0f;

								var a2 = 0.0f;
								var r2 = 255.0f;
								var g22 = 255.0f;
								var b2 = 255.0f;

								var a3 = 0.0f;
								var r3 = 255.0f;
								var g23 = 255.0f;
								var b3 = 255.0f;

								var a4 = 0.0f;
								var r4 = 255.0f;
								var g24 = 255.0f;
								var b4 = 255.0f;

								if (tx > -1)
								{
									if (tx < minw)
									{
										if (ty > -1)
										{
											a = src[s + 3];
											r = src[s + 2];
											g2 = src[s + 1];
											b = src[s + 0];
											s += 4;
											a2 = src[s + 3];
											r2 = src[s + 2];
											g22 = src[s + 1];
											b2 = src[s + 0];

											if (ty < minh)
											{
												s += baseSource;
												a3 = src[s + 3];
												r3 = src[s + 2];
												g23 = src[s + 1];
												b3 = src[s + 0];
												s -= 4;
												a4 = src[s + 3];
												r4 = src[s + 2];
												g24 = src[s + 1];
												b4 = src[s + 0];
											}
										}
										else
										{
											s += baseSource;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
											s += 4;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
										}
									}
									else
									{
										if (ty > -1)
										{
											a = src[s + 3];
											r = src[s + 2];
											g2 = src[s + 1];
											b = src[s + 0];

											if (ty < minh)
											{
												s += baseSource;
												a4 = src[s + 3];
												r4 = src[s + 2];
												g24 = src[s + 1];
												b4 = src[s + 0];
											}
										}
										else
										{
											s += baseSource;
											a4 = src[s + 3];
											r4 = src[s + 2];
											g24 = src[s + 1];
											b4 = src[s + 0];
										}
									}
								}
								else
								{
									s += 4;
									if (ty > -1)
									{
										a2 = src[s + 3];
										r2 = src[s + 2];
										g22 = src[s + 1];
										b2 = src[s + 0];

										if (ty < minh)
										{
											s += baseSource;
											a3 = src[s + 3];
											r3 = src[s + 2];
											g23 = src[s + 1];
											b3 = src[s + 0];
										}
									}
									else
									{
										s += baseSource;
										a3 = src[s + 3];
										r3 = src[s + 2];
										g23 = src[s + 1];
										b3 = src[s + 0];
									}
								}
								
								var o = 1 - lw;
								var t = 1 - uw;

								var u = o * (t * a + uw * a4) + lw * (t * a2 + uw * a3);

								if (u > 0)
								{
									var nr = (byte)((o * (t * r * a + uw * r4 * a4) + lw * (t * r2 * a2 + uw * r3 * a3)) / u);
									var ng = (byte)((o * (t * g2 * a + uw * g24 * a4) + lw * (t * g22 * a2 + uw * g23 * a3)) / u);
									var nb = (byte)((o * (t * b * a + uw * b4 * a4) + lw * (t * b2 * a2 + uw * b3 * a3)) / u);

									if (data[c + 3] != 0)
										this.blendMethod(data, nr, ng, nb, (byte)u, c);
									else
										Blend.Replace(data, nr, ng, nb, (byte)u, c);
								}
							}
							continue;
						}

						if (x < width && y < height)
						{
							var s = (int)(g.X + g.Y * width) << 2;
							var alpha = src[s + 3];
							if (alpha > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
							}
						}
					}
				}
			);
		}

		/// <summary>
		/// Row-parallel form of DrawClippedImageNonInterpolationST, over the clip rows only.
		/// </summary>
		private void DrawClippedImageNonInterpolationMT(NBitmap image, PointF point)
		{
			var tm = this.m.Clone();
			tm.Translate(-point.X, -point.Y);
			
			int width = image.Width;
			int height = image.Height;
			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			Parallel.For(clip.Top, clip.Bottom,
				(int y) =>
				{
					for (int x = clip.Left; x < clip.Right; x++)
					{
						var g = tm.GetPoint(x, y);

						///変換した位置
						var c = (y * s.Width + x) << 2;

						if (g.X != x || g.Y != y)
						{
							///切り捨て
							var tx = Utils.Floor(g.X);
							var ty = Utils.Floor(g.Y);

							///色の取得に使う基準画像のインデックス
							var s = (ty * width + tx) << 2;

							if (tx > -1 && tx < width && ty > -1 && ty < height)
							{
								byte a = src[s + 3];
								if (a > 0)
								{
									if (data[c + 3] != 0)
										this.blendMethod(data, src[s + 2], src[s + 1], src[s], a, c);
									else
										Blend.Replace(data, src[s + 2], src[s + 1], src[s], a, c);
								}
							}
							continue;
						}

						if (x < width && y < height)
						{
							var s = (int)(g.X + g.Y * width) << 2;
							var alpha = src[s + 3];
							if (alpha > 0)
							{
								if (data[c + 3] != 0)
									this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, c);
								else
									Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, c);
							}
						}
					}
				}
			);
		}

		/// <summary>
		/// Blends the overlap of source and base at the same pixel positions. Example: a 300x20
		/// source on a 200x100 base blends 200 columns by 20 rows.
		/// </summary>
		private void DrawImageNoneTranslateST(NBitmap image)
		{
			int minWidth = System.Math.Min(image.Width, this.s.Width);
			int minHeight = System.Math.Min(image.Height, this.s.Height);

			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			// Source and destination have different row strides, so each row's start offset is
			// computed separately and then both advance 4 bytes per pixel.
			int baseLine = image.Width << 2;
			int line = s.Width << 2;
			for (int y = 0; y < minHeight; y++)
			{
				int t = y * line;
				int s = y * baseLine;
				for (int x = 0; x < minWidth; x++)
				{
					byte alpha = src[s + 3];
					if (alpha > 0)
					{
						if (data[t + 3] != 0)
							this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, t);
						else
							Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, t);
					}
					t += 4;
					s += 4;
				}
			}
		}

		/// <summary>
		/// Row-parallel form of DrawImageNoneTranslateST. Each row's offsets depend only on y, so
		/// rows are independent.
		/// </summary>
		private void DrawImageNoneTranslateMT(NBitmap image)
		{
			int minWidth = System.Math.Min(image.Width, this.s.Width);
			int minHeight = System.Math.Min(image.Height, this.s.Height);

			byte[] data = this.img.Data;
			byte[] src = image.GetData();

			int baseLine = image.Width << 2;
			int line = s.Width << 2;
			Parallel.For(0, minHeight,
				(int y) =>
				{
					int t = y * line;
					int s = y * baseLine;
					for (int x = 0; x < minWidth; x++)
					{
						byte alpha = src[s + 3];
						if (alpha > 0)
						{
							if (data[t + 3] != 0)
								this.blendMethod(data, src[s + 2], src[s + 1], src[s], alpha, t);
							else
								Blend.Replace(data, src[s + 2], src[s + 1], src[s], alpha, t);
						}
						t += 4;
						s += 4;
					}
				}
			);
		}

		///<summary>指定した色で塗りつぶします。</summary>
		///<param name="color">塗りつぶす色。</param>
		public void Clear(Color color)
		{
			// A null Data array is the base image's Swaped state, reported the same way as in the
			// draw methods.
			var pixels = this.img.Data;
			if (pixels == null)
				throw new InvalidOperationException("Base image is swaped");

			var length = pixels.Length;

			// The colour is written as given, with no blending, into B, G, R, A byte order.
			var a = color.A;
			var r = color.R;
			var g = color.G;
			var b = color.B;

			// With an active clip, only the clip rectangle is filled; otherwise the whole buffer
			// is filled four bytes at a time.
			if (this.clipped)
			{
				var bottom = this.clip.Bottom;
				var right = this.clip.Right;
				var left = this.clip.Left;
				var line = this.img.Width;

				for (int y = this.clip.Top; y < bottom; y++)
				{
					int hori = left;
					// Row start offset in bytes, using the base image width as the stride.
					int point = (y * line + left) << 2;
					while (hori < right)
					{
						pixels[point + 0] = b;
						pixels[point + 1] = g;
						pixels[point + 2] = r;
						pixels[point + 3] = a;
						hori++;
						point += 4;
					}
				}
			}
			else
			{
				for (int i = 0; i < length; i += 4)
				{
					pixels[i + 0] = b;
					pixels[i + 1] = g;
					pixels[i + 2] = r;
					pixels[i + 3] = a;
				}
			}
		}

		/// <summary>
		/// Separable Gaussian blur of a BGRA buffer: a vertical pass with sigma hzone goes into a
		/// float buffer, then a horizontal pass with sigma wzone goes back into data. Colours are
		/// weighted by alpha so transparent pixels do not bleed dark colour.
		/// </summary>
		private void GaussianBlur(byte[] data, float wzone, float hzone, int width, int height)
		{
			// Memory for the float buffer, 4 bytes per element, is requested from the cache
			// manager before allocation, and the buffer is then registered with it.
			NiVE2.Utils.Cache.CacheManager.Manager.DemandTemporalMemory(data.Length * 4);
			float[] temp = new float[data.Length];
			NiVE2.Utils.Cache.CacheManager.Manager.AddWeakCache(temp, temp.Length * 4);

			int p0 = 0, p1 = 0;
			float a0 = 0, r0 = 0, g0 = 0, b0 = 0, a = 0, dev = 0;
			float[] table = null;

			{
				// With no vertical blur, data is copied into temp unchanged so the horizontal pass
				// always reads from temp.
				if (hzone > 0)
				{
					// The kernel radius is the sigma rounded up. For sigma 2, taps lie at
					// distances 0, 1 and 2, with relative weights 1, about 0.88 and about 0.61.
					p1 = Utils.Ceiling(hzone);
					table = new float[p1 + 1];
					for (int i = 0; i <= p1; i++)
					{
						// The constant factor cancels out, because every result below is divided
						// by the sum of the weights used.
						table[i] = (float)(1.0 / Math.Sqrt(2.0 * Math.PI) * Math.Exp(-(i * i) / (2.0 * hzone * hzone)));
					}

					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							a0 = r0 = g0 = b0 = a = dev = 0;
							int my = y + p1 + 1;
							for (int k = -p1 + y; k < my; k++)
							{
								// Taps outside the image are skipped, and only the weights
								// actually used are summed. This renormalises the kernel at the
								// edges instead of treating missing pixels as transparent.
								if (k > -1 && k < height)
								{
									dev = table[Utils.Abs(k - y)];
									p0 = (k * width + x) << 2;
									// ca is the tap's alpha times its weight. Colours are
									// accumulated premultiplied by it.
									var ca = data[p0 + 3] * dev;
									b0 += data[p0 + 0] * ca;
									g0 += data[p0 + 1] * ca;
									r0 += data[p0 + 2] * ca;
									a += ca;
									a0 += dev;
								}
							}

							// Dividing colour by the alpha-weighted sum gives un-premultiplied
							// colour. Dividing that sum by the plain weight sum gives the blurred
							// alpha. If every tap is transparent, nothing is written, and the
							// float array keeps its initial zero.
							if (a > 0)
							{
								p0 = (y * width + x) << 2;
								temp[p0 + 0] = Utils.RoundToByte(b0 / a);
								temp[p0 + 1] = Utils.RoundToByte(g0 / a);
								temp[p0 + 2] = Utils.RoundToByte(r0 / a);
								temp[p0 + 3] = Utils.RoundToByte(a / a0);
							}
						}
					}
				}
				else
				{
					Array.Copy(data, 0, temp, 0, data.Length);
				}

				// The horizontal pass reads the vertical result from temp and writes the final
				// bytes into data.
				if (wzone > 0)
				{
					p1 = Utils.Ceiling(wzone);
					table = new float[p1 + 1];
					for (int i = 0; i <= p1; i++)
					{
						table[i] = (float)(1.0 / Math.Sqrt(2.0 * Math.PI) * Math.Exp(-(i * i) / (2.0 * wzone * wzone)));
					}

					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							a0 = r0 = g0 = b0 = a = dev = 0;
							int mx = x + p1 + 1;
							for (int k = -p1 + x; k < mx; k++)
							{
								if (k > -1 && k < width)
								{
									dev = table[Utils.Abs(k - x)];
									p0 = (y * width + k) << 2;
									var ca = temp[p0 + 3] * dev;
									b0 += temp[p0 + 0] * ca;
									g0 += temp[p0 + 1] * ca;
									r0 += temp[p0 + 2] * ca;
									a += ca;
									a0 += dev;
								}
							}

							// When all horizontal taps are transparent, the data pixel is not
							// written and keeps whatever it held before the pass.
							if (a > 0)
							{
								p0 = (y * width + x) << 2;
								data[p0 + 0] = Utils.RoundToByte(b0 / a);
								data[p0 + 1] = Utils.RoundToByte(g0 / a);
								data[p0 + 2] = Utils.RoundToByte(r0 / a);
								data[p0 + 3] = Utils.RoundToByte(a / a0);
							}
						}
					}
				}
				else
				{
					// Without a horizontal blur, the vertical result is copied back. Its values
					// are already whole numbers from RoundToByte, so the cast loses nothing.
					for (int i = 0; i < data.Length; i++)
						data[i] = (byte)temp[i];
				}
			}
		}

		/// <summary>
		/// Row-parallel form of GaussianBlur. The kernel tables are built before each pass, and
		/// each pass divides the work by output row.
		/// </summary>
		private void GaussianBlurMT(byte[] data, float wzone, float hzone, int width, int height)
		{
			NiVE2.Utils.Cache.CacheManager.Manager.DemandTemporalMemory(data.Length * 4);
			float[] temp = new float[data.Length];
			NiVE2.Utils.Cache.CacheManager.Manager.AddWeakCache(temp, temp.Length * 4);
			
			int p1 = 0;
			float[] table = null;

			{
				if (hzone > 0)
				{
					p1 = Utils.Ceiling(hzone);
					table = new float[p1 + 1];
					for (int i = 0; i <= p1; i++)
					{
						table[i] = (float)(1.0 / Math.Sqrt(2.0 * Math.PI) * Math.Exp(-(i * i) / (2.0 * hzone * hzone)));
					}

					int begin = 0;
					int end = height;
					// In the vertical pass, each row reads any rows of data but writes only its
					// own row of temp.
					Parallel.For(begin, end,
						(int y) =>
						{
							// The accumulators live inside the lambda, so each row has its own
							// copy and no running sums are shared between rows.
							float aa = 0, rr = 0, gg = 0, bb = 0, a = 0, dev = 0;
							int p0 = 0;
							for (int x = 0; x < width; x++)
							{
								aa = rr = gg = bb = a = 0;
								int my = y + p1 + 1;
								for (int k = -p1 + y; k < my; k++)
								{
									if (k > -1 && k < height)
									{
										dev = table[Utils.Abs(k - y)];
										p0 = (k * width + x) << 2;
										var ca = data[p0 + 3] * dev;
										bb += data[p0 + 0] * ca;
										gg += data[p0 + 1] * ca;
										rr += data[p0 + 2] * ca;
										a += ca;
										aa += dev;
									}
								}

								if (a > 0)
								{
									p0 = (y * width + x) << 2;
									temp[p0 + 0] = Utils.RoundToByte(bb / a);
									temp[p0 + 1] = Utils.RoundToByte(gg / a);
									temp[p0 + 2] = Utils.RoundToByte(rr / a);
									temp[p0 + 3] = Utils.RoundToByte(a / aa);
								}
							}
						}
					);
				}
				else
				{
					Array.Copy(data, 0, temp, 0, data.Length);
				}

				// The horizontal pass reads neighbouring values from temp, so it depends on the
				// vertical pass having filled all rows first.
				if (wzone > 0)
				{
					p1 = Utils.Ceiling(wzone);
					table = new float[p1 + 1];
					for (int i = 0; i <= p1; i++)
					{
						table[i] = (float)(1.0 / Math.Sqrt(2.0 * Math.PI) * Math.Exp(-(i * i) / (2.0 * wzone * wzone)));
					}

					int begin = 0;
					int end = height;
					// Each row reads only its own row of temp and writes only its own row of data.
					Parallel.For(begin, end,
						(int y) =>
						{
							float aa = 0, rr = 0, gg = 0, bb = 0, a = 0, dev = 0;
							int p0 = 0;
							for (int x = 0; x < width; x++)
							{
								aa = rr = gg = bb = a = 0;
								int mx = x + p1 + 1;
								for (int k = -p1 + x; k < mx; k++)
								{
									if (k > -1 && k < width)
									{
										dev = table[Utils.Abs(k - x)];
										p0 = (y * width + k) << 2;
										var ca = temp[p0 + 3] * dev;
										bb += temp[p0 + 0] * ca;
										gg += temp[p0 + 1] * ca;
										rr += temp[p0 + 2] * ca;
										a += ca;
										aa += dev;
									}
								}
								
								if (a > 0)
								{
									p0 = (y * width + x) << 2;
									data[p0 + 0] = Utils.RoundToByte(bb / a);
									data[p0 + 1] = Utils.RoundToByte(gg / a);
									data[p0 + 2] = Utils.RoundToByte(rr / a);
									data[p0 + 3] = Utils.RoundToByte(a / aa);
								}
							}
						}
					);
				}
				else
				{
					// Without a horizontal blur, temp is copied back into data as in the
					// single-threaded version.
					for (int i = 0; i < data.Length; i++)
						data[i] = (byte)temp[i];
				}
			}
		}
	}
}
