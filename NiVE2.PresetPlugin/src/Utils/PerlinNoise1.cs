using System;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// One-dimensional Perlin (gradient) noise. The permutation is shuffled from the seed, so the
    /// same seed always gives the same curve. The noise is 0 at every whole number and stays
    /// within about -1..1.
    /// </summary>
    internal class PerlinNoise1
    {
        private int[] perm = new int[512];

        public PerlinNoise1(int seed)
        {
            XorShift rand = new XorShift(seed);
            for (int i = 0; i < 256; i++)
            {
                perm[i] = i;
            }
            for (int i = 255; i > 0; i--)
            {
                int j = rand.Next() % (i + 1);
                int t = perm[i];
                perm[i] = perm[j];
                perm[j] = t;
            }
            for (int i = 0; i < 256; i++)
            {
                perm[i + 256] = perm[i];
            }
        }

        public float Noise(float x)
        {
            int xi = (int)Math.Floor(x);
            float f = x - xi;
            xi &= 255;
            float g0 = Grad(perm[xi], f);
            float g1 = Grad(perm[xi + 1], f - 1f);
            float u = f * f * f * (f * (f * 6f - 15f) + 10f);
            // 0.188 scales the largest gradient (8) back to about 1.
            return 0.188f * (g0 + u * (g1 - g0));
        }

        /// <summary>
        /// Sum of octave layers; each layer has twice the frequency and half the amplitude of the
        /// one before. The sum is signed, so it swings to both sides of 0.
        /// </summary>
        public float Turbulence(float x, int octave)
        {
            float sum = 0f;
            float freq = 1f;
            float amp = 1f;
            for (int i = 0; i < octave; i++)
            {
                sum += Noise(x * freq) * amp;
                freq *= 2f;
                amp *= 0.5f;
            }
            return sum;
        }

        private static float Grad(int hash, float x)
        {
            // Gradients 1..8 with a sign.
            int h = hash & 15;
            float g = 1f + (h & 7);
            return (h & 8) != 0 ? -g * x : g * x;
        }
    }
}
