/*
 * Keeps a 2D affine transform in six floats and composes steps onto it in place. Scale, Rotate and
 * Multiply pass their matrix to Append, which multiplies it on the left so the new step acts after
 * everything already applied; Translate only shifts the offset column, which has the same effect.
 * GetPoint maps a point through the accumulated transform, and Clone gives an independent copy
 * because every field is a value.
 */
using System;
using System.Drawing;

namespace NiVE2.Drawing
{
	/// <summary>
	/// 2 次元のアフィン変換行列です。点 (x, y) は (M11 x + M12 y + M13, M21 x + M22 y + M23) に移ります。
	/// 各操作はそれまでの変換の後に加わります。角度は度です。
	/// </summary>
	[Serializable]
	public class Matrix3D
	{
		public float M11 { get; set; }

		public float M12 { get; set; }

		public float M13 { get; set; }

		public float M21 { get; set; }

		public float M22 { get; set; }

		public float M23 { get; set; }

		public Matrix3D()
		{
			LoadIdentity();
		}

		public void LoadIdentity()
		{
			M11 = 1; M12 = 0; M13 = 0;
			M21 = 0; M22 = 1; M23 = 0;
		}

		public Matrix3D Clone()
		{
			return (Matrix3D)MemberwiseClone();
		}

		public PointF GetPoint(float x, float y)
		{
			return new PointF(M11 * x + M12 * y + M13, M21 * x + M22 * y + M23);
		}

		public void Multiply(Matrix3D m)
		{
			Append(m.M11, m.M12, m.M13, m.M21, m.M22, m.M23);
		}

		public void Translate(float dx, float dy)
		{
			// Adding to the offset directly equals appending a translation, because a translation
			// applied after the current transform changes nothing but M13 and M23.
			M13 += dx;
			M23 += dy;
		}

		public void Scale(float sx, float sy)
		{
			Append(sx, 0, 0, 0, sy, 0);
		}

		public void Rotate(float angle)
		{
			double rad = angle * Math.PI / 180;
			float c = (float)Math.Cos(rad);
			float s = (float)Math.Sin(rad);
			Append(c, -s, 0, s, c, 0);
		}

		public void RotateAt(float x, float y, float angle)
		{
			// Moves the pivot to the origin, rotates, and moves back; e.g. 90 degrees about (1, 0)
			// takes (2, 0) to (1, 0), then (0, 1), then (1, 1).
			Translate(-x, -y);
			Rotate(angle);
			Translate(x, y);
		}

		public void Invert()
		{
			float det = M11 * M22 - M12 * M21;
			float a11 = M22 / det, a12 = -M12 / det, a21 = -M21 / det, a22 = M11 / det;
			// The inverse of x -> Ax + b is x -> A^-1 x - A^-1 b, so the new offset is the new 2x2
			// part applied to the old offset, negated.
			float a13 = -(a11 * M13 + a12 * M23), a23 = -(a21 * M13 + a22 * M23);
			M11 = a11; M12 = a12; M13 = a13;
			M21 = a21; M22 = a22; M23 = a23;
		}

		/// <summary>
		/// この変換の後に、行列 (a11 a12 a13 / a21 a22 a23) の変換を加えます。
		/// </summary>
		private void Append(float a11, float a12, float a13, float a21, float a22, float a23)
		{
			float m11 = a11 * M11 + a12 * M21, m12 = a11 * M12 + a12 * M22, m13 = a11 * M13 + a12 * M23 + a13;
			float m21 = a21 * M11 + a22 * M21, m22 = a21 * M12 + a22 * M22, m23 = a21 * M13 + a22 * M23 + a23;
			M11 = m11; M12 = m12; M13 = m13;
			M21 = m21; M22 = m22; M23 = m23;
		}

		public override bool Equals(object obj)
		{
			Matrix3D m = obj as Matrix3D;
			return m != null && M11 == m.M11 && M12 == m.M12 && M13 == m.M13 && M21 == m.M21 && M22 == m.M22 && M23 == m.M23;
		}

		public override int GetHashCode()
		{
			return M11.GetHashCode() ^ M12.GetHashCode() ^ M13.GetHashCode() ^ M21.GetHashCode() ^ M22.GetHashCode() ^ M23.GetHashCode();
		}
	}
}
