/*
 * A mutable three-component double vector used as a point or direction. Because it is a struct,
 * the mutating methods change only the variable they are called on; calling them on a copy, such
 * as a value returned from a method, leaves the source as it was. Normalize builds on GetLength
 * and the instance Multiple.
 */
using System;

namespace NiVE2.Drawing
{
	/// <summary>
	/// 3 次元の座標またはベクトルです。static のメソッドは新しい値を返し、インスタンスのメソッドはこの値を変更します。
	/// </summary>
	[Serializable]
	public struct Vertex
	{
		public double X;

		public double Y;

		public double Z;

		public Vertex(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// Z is 0 for points in the plane.
		/// </summary>
		public Vertex(double x, double y)
			: this(x, y, 0)
		{ }

		public static Vertex Add(Vertex a, Vertex b)
		{
			return new Vertex(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		public static Vertex Subtract(Vertex a, Vertex b)
		{
			return new Vertex(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public static Vertex Multiple(Vertex a, Vertex b)
		{
			return new Vertex(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
		}

		public static Vertex Multiple(Vertex a, double b)
		{
			return new Vertex(a.X * b, a.Y * b, a.Z * b);
		}

		public static Vertex Divide(Vertex a, Vertex b)
		{
			return new Vertex(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
		}

		public static Vertex Divide(Vertex a, double b)
		{
			return new Vertex(a.X / b, a.Y / b, a.Z / b);
		}

		public static Vertex Reminder(Vertex a, Vertex b)
		{
			// C# % keeps the sign of the dividend: -5 % 3 gives -2, not 1.
			return new Vertex(a.X % b.X, a.Y % b.Y, a.Z % b.Z);
		}

		public static Vertex Reminder(Vertex a, double b)
		{
			return new Vertex(a.X % b, a.Y % b, a.Z % b);
		}

		public static Vertex CrossProduct(Vertex a, Vertex b)
		{
			// Right-handed: (1, 0, 0) x (0, 1, 0) gives (0, 0, 1); swapping the arguments flips
			// the sign.
			return new Vertex(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}

		public void Add(Vertex v)
		{
			X += v.X;
			Y += v.Y;
			Z += v.Z;
		}

		public void Subtract(Vertex v)
		{
			X -= v.X;
			Y -= v.Y;
			Z -= v.Z;
		}

		public void Multiple(double scale)
		{
			X *= scale;
			Y *= scale;
			Z *= scale;
		}

		public double DotProduct(Vertex v)
		{
			return X * v.X + Y * v.Y + Z * v.Z;
		}

		public double GetLength()
		{
			return Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		/// <summary>
		/// 長さを 1 にします。長さ 0 のベクトルはそのままです。
		/// </summary>
		public void Normalize()
		{
			double length = GetLength();
			// The zero check avoids scaling by 1 / 0, which would turn every component into NaN.
			if (length != 0)
				Multiple(1 / length);
		}
	}
}
