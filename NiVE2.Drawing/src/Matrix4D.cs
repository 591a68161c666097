/*
 * Holds a 4x4 transform in a double array and composes steps with row vectors, so Product(m, step)
 * makes the step act after the existing transform. Translate, Scale, Rotate and Multiple each
 * replace the array with a new product, Invert runs Gauss-Jordan elimination on a copy, Transform
 * maps a Vertex and divides by w for projective matrices, and View builds a camera matrix from
 * Vertex vectors.
 */
using System;

namespace NiVE2.Drawing
{
	/// <summary>
	/// 4x4 の同次変換行列です。点は行ベクトルとして右から掛けられ (x' = x m[0,0] + y m[1,0] + z m[2,0] + m[3,0])、
	/// 平行移動は 3 行目にあります。各操作はそれまでの変換の後に加わります。角度は度です。
	/// </summary>
	[Serializable]
	public class Matrix4D
	{
		private double[,] m = new double[4, 4];

		public Matrix4D()
		{
			LoadIdentity();
		}

		/// <summary>
		/// elements is read row by row, elements[3] being the translation row; it must hold at
		/// least four rows of at least four values.
		/// </summary>
		public Matrix4D(double[][] elements)
		{
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					m[i, j] = elements[i][j];
		}

		public double this[int row, int column]
		{
			get { return m[row, column]; }
			set { m[row, column] = value; }
		}

		public Matrix4D Copy()
		{
			Matrix4D c = new Matrix4D();
			// The array is cloned so later edits to either matrix do not reach the other.
			c.m = (double[,])m.Clone();
			return c;
		}

		public void LoadIdentity()
		{
			m = new double[4, 4];
			for (int i = 0; i < 4; i++)
				m[i, i] = 1;
		}

		public void Multiple(Matrix4D b)
		{
			m = Product(m, b.m);
		}

		public static Matrix4D Multiple(Matrix4D a, Matrix4D b)
		{
			Matrix4D r = new Matrix4D();
			r.m = Product(a.m, b.m);
			return r;
		}

		public void Translate(double x, double y, double z)
		{
			m = Product(m, new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { x, y, z, 1 } });
		}

		public void Scale(double x, double y, double z)
		{
			m = Product(m, new double[,] { { x, 0, 0, 0 }, { 0, y, 0, 0 }, { 0, 0, z, 0 }, { 0, 0, 0, 1 } });
		}

		/// <summary>
		/// X 軸、Y 軸、Z 軸の順に回転します。
		/// </summary>
		public void Rotate(double x, double y, double z)
		{
			Rotate(x, y, z, false);
		}

		/// <summary>
		/// reverse が true のときは Z 軸、Y 軸、X 軸の順に回転します。
		/// </summary>
		public void Rotate(double x, double y, double z, bool reverse)
		{
			double cx = Math.Cos(x * Math.PI / 180), sx = Math.Sin(x * Math.PI / 180);
			double cy = Math.Cos(y * Math.PI / 180), sy = Math.Sin(y * Math.PI / 180);
			double cz = Math.Cos(z * Math.PI / 180), sz = Math.Sin(z * Math.PI / 180);
			// Each matrix rotates row vectors about one axis; in rx at 90 degrees, for instance,
			// the point (0, 1, 0) goes to (0, 0, 1).
			double[,] rx = { { 1, 0, 0, 0 }, { 0, cx, sx, 0 }, { 0, -sx, cx, 0 }, { 0, 0, 0, 1 } };
			double[,] ry = { { cy, 0, -sy, 0 }, { 0, 1, 0, 0 }, { sy, 0, cy, 0 }, { 0, 0, 0, 1 } };
			double[,] rz = { { cz, sz, 0, 0 }, { -sz, cz, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
			// Because later factors act later, the default order applies the X rotation first and
			// Z last; reverse applies Z first.
			if (reverse)
				m = Product(Product(Product(m, rz), ry), rx);
			else
				m = Product(Product(Product(m, rx), ry), rz);
		}

		/// <summary>
		/// 逆行列にします (部分ピボット選択つきの掃き出し法)。
		/// </summary>
		public void Invert()
		{
			double[,] a = (double[,])m.Clone();
			double[,] inv = new double[4, 4];
			for (int i = 0; i < 4; i++)
				inv[i, i] = 1;
			for (int col = 0; col < 4; col++)
			{
				// Partial pivoting takes the row with the largest entry in this column to limit
				// rounding error.
				int pivot = col;
				for (int r = col + 1; r < 4; r++)
					if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
						pivot = r;
				for (int k = 0; k < 4; k++)
				{
					double t = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = t;
					t = inv[col, k]; inv[col, k] = inv[pivot, k]; inv[pivot, k] = t;
				}
				double d = a[col, col];
				for (int k = 0; k < 4; k++)
				{
					// Scaling the pivot row to 1 and then clearing the column from every other row
					// turns a into the identity; the same row steps applied to inv turn the
					// identity into the inverse.
					a[col, k] /= d;
					inv[col, k] /= d;
				}
				for (int r = 0; r < 4; r++)
				{
					if (r == col)
						continue;
					double f = a[r, col];
					for (int k = 0; k < 4; k++)
					{
						a[r, k] -= f * a[col, k];
						inv[r, k] -= f * inv[col, k];
					}
				}
			}
			m = inv;
		}

		public Vertex Transform(Vertex v)
		{
			double x = v.X * m[0, 0] + v.Y * m[1, 0] + v.Z * m[2, 0] + m[3, 0];
			double y = v.X * m[0, 1] + v.Y * m[1, 1] + v.Z * m[2, 1] + m[3, 1];
			double z = v.X * m[0, 2] + v.Y * m[1, 2] + v.Z * m[2, 2] + m[3, 2];
			double w = v.X * m[0, 3] + v.Y * m[1, 3] + v.Z * m[2, 3] + m[3, 3];
			// w is 1 for affine matrices, so the division is skipped there; a w of 0 also returns
			// the undivided x, y and z.
			if (w != 0 && w != 1)
				return new Vertex(x / w, y / w, z / w);
			return new Vertex(x, y, z);
		}

		/// <summary>
		/// position から target を見るビュー行列です。視線は -Z 方向、up が Y 方向になります。
		/// </summary>
		public static Matrix4D View(Vertex position, Vertex target, Vertex up)
		{
			// f points forward, s right and u up, an orthonormal basis; the columns hold them so a
			// point's dot products with s, u and -f become its view coordinates, and the last row
			// subtracts those of the camera position.
			Vertex f = Vertex.Subtract(target, position);
			f.Normalize();
			Vertex s = Vertex.CrossProduct(f, up);
			s.Normalize();
			Vertex u = Vertex.CrossProduct(s, f);
			return new Matrix4D(new double[][] {
				new double[] { s.X, u.X, -f.X, 0 },
				new double[] { s.Y, u.Y, -f.Y, 0 },
				new double[] { s.Z, u.Z, -f.Z, 0 },
				new double[] { -s.DotProduct(position), -u.DotProduct(position), f.DotProduct(position), 1 }
			});
		}

		private static double[,] Product(double[,] a, double[,] b)
		{
			double[,] r = new double[4, 4];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
			return r;
		}
	}
}
