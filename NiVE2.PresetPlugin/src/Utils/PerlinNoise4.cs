using System;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Four-dimensional Perlin (gradient) noise, the fourth axis being the evolution ("展開").
    /// The permutation is shuffled from the seed, so the same seed always gives the same noise.
    /// The noise is 0 at every lattice point and stays within about -1..1.
    /// </summary>
    internal class PerlinNoise4
    {
        private int seed;
        private int[] perm = new int[512];

        public PerlinNoise4(int seed)
        {
            this.seed = seed;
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

        public int Seed
        {
            get { return seed; }
        }

        /// <summary>
        /// Fractal sum of octave layers. Each layer doubles the frequency; its weight is the
        /// previous weight times amp, so amp 0.5 gives the usual 1/f noise and amp 1 weights all
        /// layers equally. The sum is divided by the square root of the summed squared weights, so
        /// its spread stays that of a single layer whatever amp and octave are. w is the evolution angle in degrees: one full turn moves two lattice units
        /// along the fourth axis and the noise repeats after it, so 360 and 0 give the same value.
        /// </summary>
        public double Fractal(double x, double y, double z, double w, int octave, double amp)
        {
            double evolution = w / 180.0;
            double sum = 0.0;
            double weight = 1.0;
            double total = 0.0;
            int freq = 1;
            for (int i = 0; i < octave; i++)
            {
                sum += Noise(x * freq, y * freq, z * freq, evolution * freq, 2 * freq) * weight;
                total += weight * weight;
                weight *= amp;
                freq *= 2;
            }
            return total > 0.0 ? sum / Math.Sqrt(total) : 0.0;
        }

        /// <summary>
        /// Noise at one point. The fourth axis repeats every wPeriod lattice units.
        /// </summary>
        public double Noise(double x, double y, double z, double w, int wPeriod)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y), fz = Math.Floor(z), fw = Math.Floor(w);
            int xi = (int)fx & 255, yi = (int)fy & 255, zi = (int)fz & 255;
            int wl = (int)(fw % wPeriod);
            if (wl < 0)
            {
                wl += wPeriod;
            }
            int w0 = wl & 255;
            int w1 = ((wl + 1) % wPeriod) & 255;
            x -= fx;
            y -= fy;
            z -= fz;
            w -= fw;
            double u = Fade(x), v = Fade(y), s = Fade(z), t = Fade(w);

            int a = perm[xi] + yi, b = perm[xi + 1] + yi;
            int aa = perm[a] + zi, ab = perm[a + 1] + zi, ba = perm[b] + zi, bb = perm[b + 1] + zi;

            double n0 = Lerp(t,
                Lerp(s,
                    Lerp(v,
                        Lerp(u, Grad(perm[perm[aa] + w0], x, y, z, w), Grad(perm[perm[ba] + w0], x - 1, y, z, w)),
                        Lerp(u, Grad(perm[perm[ab] + w0], x, y - 1, z, w), Grad(perm[perm[bb] + w0], x - 1, y - 1, z, w))),
                    Lerp(v,
                        Lerp(u, Grad(perm[perm[aa + 1] + w0], x, y, z - 1, w), Grad(perm[perm[ba + 1] + w0], x - 1, y, z - 1, w)),
                        Lerp(u, Grad(perm[perm[ab + 1] + w0], x, y - 1, z - 1, w), Grad(perm[perm[bb + 1] + w0], x - 1, y - 1, z - 1, w)))),
                Lerp(s,
                    Lerp(v,
                        Lerp(u, Grad(perm[perm[aa] + w1], x, y, z, w - 1), Grad(perm[perm[ba] + w1], x - 1, y, z, w - 1)),
                        Lerp(u, Grad(perm[perm[ab] + w1], x, y - 1, z, w - 1), Grad(perm[perm[bb] + w1], x - 1, y - 1, z, w - 1))),
                    Lerp(v,
                        Lerp(u, Grad(perm[perm[aa + 1] + w1], x, y, z - 1, w - 1), Grad(perm[perm[ba + 1] + w1], x - 1, y, z - 1, w - 1)),
                        Lerp(u, Grad(perm[perm[ab + 1] + w1], x, y - 1, z - 1, w - 1), Grad(perm[perm[bb + 1] + w1], x - 1, y - 1, z - 1, w - 1)))));
            // 0.87 brings the largest values of the 32 edge gradients back to about 1.
            return 0.87 * n0;
        }

        private static double Fade(double t)
        {
            return t * t * t * (t * (t * 6 - 15) + 10);
        }

        private static double Lerp(double t, double a, double b)
        {
            return a + t * (b - a);
        }

        private static double Grad(int hash, double x, double y, double z, double w)
        {
            // The 32 edges of a 4-D cube: one coordinate dropped, the other three with a sign.
            int h = hash & 31;
            double a = h < 24 ? x : y;
            double b = h < 16 ? y : z;
            double c = h < 8 ? z : w;
            return ((h & 1) != 0 ? -a : a) + ((h & 2) != 0 ? -b : b) + ((h & 4) != 0 ? -c : c);
        }
    }
}
