/*
 * Generates pseudo-random numbers from 128 bits of state in four words, with the seed mixed only
 * into w; both NextDouble overloads build on Next.
 */
using System;

namespace NiVE2.Drawing
{
	/// <summary>
	/// シードから決まる xorshift 乱数列です。同じシードからは同じ列が得られます。
	/// </summary>
	public class XorShift
	{
		private uint x = 123456789;

		private uint y = 362436069;

		private uint z = 521288629;

		private uint w;

		public XorShift(int seed)
		{
			w = 88675123 ^ (uint)seed;
		}

		/// <summary>
		/// 0 以上 int.MaxValue 以下の整数を返します。
		/// </summary>
		public int Next()
		{
			uint t = x ^ (x << 11);
			x = y;
			y = z;
			z = w;
			w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));
			// Clearing the top bit keeps the result non-negative.
			return (int)(w & 0x7FFFFFFF);
		}

		/// <summary>
		/// 0 以上 1 未満の値を返します。
		/// </summary>
		public double NextDouble()
		{
			// Dividing by 2^31 rather than int.MaxValue keeps the largest result, 2147483647,
			// below 1.
			return Next() / (int.MaxValue + 1.0);
		}

		public double NextDouble(double min, double max)
		{
			return min + (max - min) * NextDouble();
		}
	}
}
