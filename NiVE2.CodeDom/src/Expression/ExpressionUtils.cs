using System;
using NiVE2.Drawing;

namespace NiVE2.CodeDom.Expression
{
	/// <summary>
	/// Interpolation and noise for expressions and property scripts.
	/// </summary>
	public static class ExpressionUtils
	{
		/// <summary>
		/// Maps x in [0,1] onto value1..value2 along the smoothstep curve 3t² - 2t³; x outside is clamped.
		/// </summary>
		public static double SmoothStep(double value1, double value2, double x)
		{
			double t = Math.Max(0, Math.Min(1, x));
			return value1 + (value2 - value1) * t * t * (3 - 2 * t);
		}

		/// <summary>
		/// The value between (time1, value1) and (time2, value2) at time, eased at both ends: ease 0
		/// is linear, ease 1 is the smoothstep curve.
		/// </summary>
		public static double Ease(double time1, double value1, double time2, double value2, double time, double ease)
		{
			double t = Math.Max(0, Math.Min(1, (time - time1) / (time2 - time1)));
			return value1 + (value2 - value1) * (t + ease * (SmoothStep(0, 1, t) - t));
		}

		public static Vertex Ease(double time1, Vertex value1, double time2, Vertex value2, double time, double ease)
		{
			return new Vertex(
				Ease(time1, value1.X, time2, value2.X, time, ease),
				Ease(time1, value1.Y, time2, value2.Y, time, ease),
				Ease(time1, value1.Z, time2, value2.Z, time, ease));
		}

		/// <summary>
		/// value plus amp times smooth noise in -1..1 at x: octave layers of lattice noise, each of
		/// twice the frequency and half the weight of the one before. The same seed gives the same wiggle.
		/// </summary>
		public static double Wiggle(int seed, float x, int octave, double value, double amp)
		{
			double sum = 0, weight = 1, total = 0;
			for (int i = 0; i < Math.Max(1, octave); i++)
			{
				sum += weight * Noise(seed + i * 7919, x * (1 << i));
				total += weight;
				weight *= 0.5;
			}
			return value + amp * sum / total;
		}

		public static Vertex Wiggle(int seed, float x, int octave, Vertex value, Vertex amp)
		{
			return new Vertex(
				Wiggle(seed, x, octave, value.X, amp.X),
				Wiggle(seed + 1, x, octave, value.Y, amp.Y),
				Wiggle(seed + 2, x, octave, value.Z, amp.Z));
		}

		/// <summary>
		/// Random values in -1..1 at the whole numbers, joined by the smoothstep curve.
		/// </summary>
		private static double Noise(int seed, double x)
		{
			double floor = Math.Floor(x);
			int n = (int)floor;
			return SmoothStep(Lattice(seed, n), Lattice(seed, n + 1), x - floor);
		}

		private static double Lattice(int seed, int n)
		{
			return new XorShift(seed ^ (n * 1013904223)).NextDouble(-1, 1);
		}
	}
}
