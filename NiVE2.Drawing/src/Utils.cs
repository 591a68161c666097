/*
 * Small numeric helpers for pixel code: absolute value, min and max over two or three values, and
 * float-to-int or float-to-byte conversions with fixed rounding and clamping.
 */
using System;

namespace NiVE2.Drawing
{
	/// <summary>
	/// 画素計算の数値ヘルパーです。
	/// </summary>
	internal static class Utils
	{
		public static int Abs(int v)
		{
			return v < 0 ? -v : v;
		}

		public static float Abs(float v)
		{
			return v < 0 ? -v : v;
		}

		public static int Ceiling(float v)
		{
			return (int)Math.Ceiling(v);
		}

		public static int Floor(float v)
		{
			return (int)Math.Floor(v);
		}

		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b, float c)
		{
			return Max(Max(a, b), c);
		}

		public static int Min(int a, int b)
		{
			return a < b ? a : b;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static float Min(float a, float b, float c)
		{
			return Min(Min(a, b), c);
		}

		public static int RoundToInt(float v)
		{
			// Halves round away from zero: 2.5 gives 3 and -2.5 gives -3, where the default
			// Math.Round would give 2 and -2.
			return (int)Math.Round(v, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// 0 から 255 に収めて四捨五入します。
		/// </summary>
		public static byte RoundToByte(float v)
		{
			// Adding 0.5 before the truncating cast rounds halves up within the range, e.g. 127.5
			// gives 128 and 127.4 gives 127.
			return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);
		}

		/// <summary>
		/// 0 から 255 に収めて小数を切り捨てます。
		/// </summary>
		public static byte ToByte(float v)
		{
			// Truncation drops the fraction, so 127.9 gives 127.
			return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
		}
	}
}
