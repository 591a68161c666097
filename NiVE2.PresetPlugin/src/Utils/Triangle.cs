/*
 * Screen-space triangle for scanline rendering. The constructor precomputes the edges from vertex
 * 1, the constant depth term and the inverse 2D determinant. Trace then solves the barycentric
 * weights, the depth relative to the near plane and perspective-corrected UV for one (x, y)
 * sample. The Get* methods give the bounding box used to limit which samples are traced.
 */
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// テクスチャ空間における点の内外判定を行うレイ・トレーシングに用いる三角形を提供します。
	/// </summary>
	internal class Triangle
	{
		private UVVertex t1, t2, t3;
		private double tbax, tbay, tbaz, tcax, tcay, tcaz;
		private double tozxy, tozyx;
		private double adet, det, sign;
		private Vertex n = new Vertex();

		private static readonly Vertex nullVertex = new Vertex(0.0, 0.0, ScanlineRenderingObject.ClipZ);

		public Triangle(UVVertex v1, UVVertex v2, UVVertex v3)
		{
			t1 = v1;
			t2 = v2;
			t3 = v3;

			tbax = v2.X - v1.X;
			tbay = v2.Y - v1.Y;
			tbaz = v2.Z - v1.Z;

			tcax = v3.X - v1.X;
			tcay = v3.Y - v1.Y;
			tcaz = v3.Z - v1.Z;

			// c folds the near-plane offset into the depth formula, so Trace adds it through tozxy
			// and tozyx without recomputing it per sample.
			double c = -ScanlineRenderingObject.NearZ - v1.Z;
			tozxy = c * tbax * tcay;
			tozyx = c * tbay * tcax;

			// This is the negated 2D cross product of the edges. Its sign gives the winding, which
			// becomes NormalSign.
			det = tbay * tcax - tbax * tcay;
			adet = 1.0 / det;
			sign = -Util.Sign(det);
		}

		public UVVertex Vertex1
		{
			// Clones are returned, so callers cannot change the vertices the precomputed terms
			// were built from.
			get { return t1.Clone(); }
		}

		public UVVertex Vertex2
		{
			get { return t2.Clone(); }
		}

		public UVVertex Vertex3
		{
			get { return t3.Clone(); }
		}
		
		/// <summary>
		/// 頂点座標から一番上の位置をDouble型で返します。
		/// </summary>
		/// <returns>
		/// 頂点のY座標の最小値。
		/// </returns>
		public double GetTop() {
			if (t1.Y < t2.Y) {
				if (t1.Y < t3.Y) {
					return t1.Y;
				} else { // t1.Y > t3.Y
					return t3.Y;
				}
			} else { // t1.Y > t2.Y
				if (t2.Y < t3.Y) {
					return t2.Y;
				} else { // t2.Y > t3.Y
					return t3.Y;
				}
			}
		}

		/// <summary>
		/// 頂点座標から一番下の位置をDouble型で返します。
		/// </summary>
		/// <returns>
		/// 頂点のY座標の最大値。
		/// </returns>
		public double GetBottom() {
			if (t1.Y > t2.Y) {
				if (t1.Y > t3.Y) {
					return t1.Y;
				} else { // t1.Y < t3.Y
					return t3.Y;
				}
			} else { // t1.Y < t2.Y
				if (t2.Y > t3.Y) {
					return t2.Y;
				} else { // t2.Y < t3.Y
					return t3.Y;
				}
			}
		}

		/// <summary>
		/// 頂点座標から左端の位置をDouble型で返します。
		/// </summary>
		/// <returns>
		/// 頂点のX座標の最小値。
		/// </returns>
		public double GetLeft() {
			if (t1.X < t2.X) {
				if (t1.X < t3.X) {
					return t1.X;
				} else { // t1.X > t3.X
					return t3.X;
				}
			} else { // t1.X > t2.X
				if (t2.X < t3.X) {
					return t2.X;
				} else { // t2.X > t3.X
					return t3.X;
				}
			}
		}

		/// <summary>
		/// 頂点座標から右端の位置をDouble型で返します。
		/// </summary>
		/// <returns>
		/// 頂点のX座標の最大値。
		/// </returns>
		public double GetRight() {
			if (t1.X > t2.X) {
				if (t1.X > t3.X) {
					return t1.X;
				} else { // t1.X < t3.X
					return t3.X;
				}
			} else { // t1.X < t2.X
				if (t2.X > t3.X) {
					return t2.X;
				} else { // t2.X < t3.X
					return t3.X;
				}
			}
		}

		/// <summary>
		/// 指定された単一のスキャンライン上の点の内外判定を行います。
		/// </summary>
		public void Trace(double x, double y, Intersect it)
		{
			double ox = x - t1.X;
			double oy = y - t1.Y;
			// This equals the plane's Z at (x, y) plus NearZ, so a positive t means the point is
			// beyond the near plane.
			double t = (ox * tbay*tcaz + oy * tbaz*tcax + tozxy -
				(tozyx + ox * tbaz*tcay + oy * tbax*tcaz)) * adet;
			if (t > 0.0)
			{
				double u = (oy * tcax - ox * tcay) * adet;
				double v = (tbay * ox - tbax * oy) * adet;
				// Unlike LightingTriangle, the edges are inclusive here, so samples exactly on an
				// edge count as inside.
				if (u >= 0.0 && v >= 0.0 && (u + v) <= 1.0)
				{
					double ut = 1.0 - u - v;
					// UV is the ratio of two linearly interpolated terms. At vertex 2 (u = 1, v =
					// 0), U becomes t2.U / t2.W.
					double w = 1.0 / (t1.W * ut + t2.W * u + t3.W * v);
					it.U = (t1.U * ut + t2.U * u + t3.U * v) * w;
					it.V = (t1.V * ut + t2.V * u + t3.V * v) * w;
					it.Depth = t;
					it.W = w;
					it.NormalSign = sign;
					return;
				}
			}
			// Samples behind the near plane or outside the triangle set the depth to ClipZ, which
			// marks them as no hit.
			it.SetNull();
		}
	}
}
