/*
 * Holds one world-space triangle for the lighting ray tracer and tests rays against it with the
 * Möller–Trumbore method. The constructor fixes the edge vectors and unit normal once. Both
 * intersection methods write into the given LightingIntersect only when the hit lies between 0 and
 * its current T, so T works as a distance limit. Intersection also interpolates the texture UV
 * that LightingRayTrace.TraceForLighting uses to sample alpha. SetLightProperty sets the shadow
 * flags, transmission and weight afterwards.
 */
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// テクスチャ空間における点の内外判定を行うレイ・トレーシングに用いる三角形を提供します。
	/// </summary>
	internal class LightingTriangle
	{
		private int key;
		private float lightTransmission, weight;
		/// <summary>
		/// All three flags start true, while lightTransmission and weight start at 0 until
		/// SetLightProperty assigns them.
		/// </summary>
		private bool dropShadow = true, acceptShadow = true, acceptLight = true;
		private UVVertex tv1, tv2, tv3;
		/// <summary>
		/// Plain positions are cached because UVVertex.Vertex builds a new Vertex on every read.
		/// </summary>
		private Vertex tv1v = new Vertex(), tv2v = new Vertex(), tv3v = new Vertex();

		private Vertex e1 = new Vertex(), e2 = new Vertex(), n = new Vertex();

		public LightingTriangle(UVVertex v1, UVVertex v2, UVVertex v3, int keyCode)
		{
			key = keyCode;
			tv1 = v1;
			tv2 = v2;
			tv3 = v3;

			tv1v = v1.Vertex;
			tv2v = v2.Vertex;
			tv3v = v3.Vertex;
			
			// Both edges start at v1, so the barycentric u weights v2 and v weights v3 in the
			// intersection tests.
			e1 = Vertex.Subtract(v2.Vertex, v1.Vertex);
			e2 = Vertex.Subtract(v3.Vertex, v1.Vertex);
			n = Vertex.CrossProduct(e1, e2);
			n.Normalize();
		}

		/// <summary>
		/// レイヤーに格納した対象のキーコードを取得します。
		/// </summary>
		public int KeyCode
		{
			get { return key; }
		}

		/// <summary>
		/// 影を発生するレイヤーの他オブジェクトが作る影色を取得または設定します。
		/// </summary>
		public float LightTransmission
		{
			get { return lightTransmission; }
			set { lightTransmission = value; }
		}

		/// <summary>
		/// 不透明度を取得または設定します。
		/// </summary>
		public float Weight
		{
			get { return weight; }
			set { weight = value; }
		}

		/// <summary>
		/// オブジェクトが影を落とすかどうかを取得または設定します。
		/// </summary>
		public bool DropShadow
		{
			get { return dropShadow; }
			set { dropShadow = value; }
		}

		/// <summary>
		/// オブジェクトが影を受けるかどうかを取得または設定します。
		/// </summary>
		public bool AcceptShadow
		{
			get { return acceptShadow; }
			set { acceptShadow = value; }
		}

		/// <summary>
		/// オブジェクトが他オブジェクトの発光を受けるかどうかを取得または設定します。
		/// </summary>
		public bool AcceptLight
		{
			get { return acceptLight; }
			set { acceptLight = value; }
		}

		/// <summary>
		/// 法線を取得します。
		/// </summary>
		public Vertex Normal
		{
			get { return n; }
		}

		/// <summary>
		/// 交点の内外判定を行います。
		/// </summary>
		public void Intersection(Vertex org, Vertex dir, LightingIntersect it)
		{
			Vertex p = VertexUtil.CrossProduct(ref dir, ref e2);
			double det = VertexUtil.DotProduct(ref e1, ref p);

			// A det near zero means the ray runs parallel to the plane, and the LightingIntersect
			// is left untouched.
			if (Util.Abs(det) >= double.Epsilon)
			{
				det = 1.0 / det;
				Vertex t = VertexUtil.Subtract(ref org, ref tv1v);
				// Rounding to 7 decimals snaps tiny floating-point error, so points lying on an
				// edge compare as exactly on it.
				double u = System.Math.Round(VertexUtil.DotProduct(ref t, ref p) * det, 7, System.MidpointRounding.ToEven);
				if (u > -double.Epsilon && u < 1.0)
				{
					Vertex q = VertexUtil.CrossProduct(ref t, ref e1);
					double v = System.Math.Round(VertexUtil.DotProduct(ref dir, ref q) * det, 7, System.MidpointRounding.ToEven);
					double d = VertexUtil.DotProduct(ref e2, ref q) * det;
					// v must be strictly positive. On the diagonal v1–v3 shared by the two
					// triangles from AddRectangle, the first triangle gets u = 0 and accepts the
					// point, while the second gets v = 0 and rejects it, so that point is hit
					// once.
					if (v > double.Epsilon && (u + v) < 1.0 && d > 0.0 && d < it.T)
					{
						double uv = 1.0 - u - v;
						dir.Multiple(d);
						org.Add(dir);
						it.Hit = true;
						it.T = d;
						it.Position = org;
						// The normal is flipped by the sign of det, so its direction depends on
						// which side of the face the ray arrives from.
						it.Normal = VertexUtil.Multiple(ref n, Util.Sign(det));
						// For example, at the centroid u = v = uv = 1/3, so U is the mean of the
						// three vertex U values.
						it.U = tv1.U * uv + tv2.U * u + tv3.U * v;
						it.V = tv1.V * uv + tv2.V * u + tv3.V * v;
					}
				}
			}
		}

		/// <summary>
		/// 交点の内外判定を行います。
		/// </summary>
		public void IntersectionNonUV(Vertex org, Vertex dir, LightingIntersect it)
		{
			// This runs the same test without interpolating UV. TraceForLighting calls it for keys
			// that have no registered texture.
			Vertex p = VertexUtil.CrossProduct(ref dir, ref e2);
			double det = VertexUtil.DotProduct(ref e1, ref p);

			if (Util.Abs(det) >= double.Epsilon)
			{
				det = 1.0 / det;
				Vertex t = VertexUtil.Subtract(ref org, ref tv1v);
				double u = System.Math.Round(VertexUtil.DotProduct(ref t, ref p) * det, 7, System.MidpointRounding.ToEven);
				if (u > -double.Epsilon && u < 1.0)
				{
					Vertex q = VertexUtil.CrossProduct(ref t, ref e1);
					double v = System.Math.Round(VertexUtil.DotProduct(ref dir, ref q) * det, 7, System.MidpointRounding.ToEven);
					double d = VertexUtil.DotProduct(ref e2, ref q) * det;
					if (v > double.Epsilon && (u + v) < 1.0 && d > 0.0 && d < it.T)
					{
						dir.Multiple(d);
						org.Add(dir);
						it.Hit = true;
						it.T = d;
						it.Position = org;
						it.Normal = VertexUtil.Multiple(ref n, Util.Sign(det));
					}
				}
			}
		}
	}
}
