using System;
using System.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// The settings of one FractalNoise frame and the noise generator for them. Two instances are
    /// equal when all settings are equal; the generator is not compared.
    /// </summary>
    internal class FractalNoisePropertyData
    {
        private double amplitude;
        private double angle;
        private double fractalWidth;
        private double fractalHeight;
        private double fractalX;
        private double fractalY;
        private double threshold;
        private int fractalType;
        private int octave;
        private int seed;
        private Size imageSize;
        private PerlinNoise4 noise;

        /// <summary>
        /// Weight factor from one octave to the next (振幅調整); 0.5 halves each finer layer.
        /// </summary>
        public double Amplitude
        {
            get { return amplitude; }
            set { amplitude = value; }
        }

        /// <summary>
        /// Evolution (展開) in degrees; the noise repeats after each full turn.
        /// </summary>
        public double Angle
        {
            get { return angle; }
            set { angle = value; }
        }

        /// <summary>
        /// 0 基本, 1 タービュレント, 2 ストリング, 3 Sin.
        /// </summary>
        public int FractalType
        {
            get { return fractalType; }
            set { fractalType = value; }
        }

        /// <summary>
        /// Horizontal frequency factor; 1 at scale 100.
        /// </summary>
        public double FractalWidth
        {
            get { return fractalWidth; }
            set { fractalWidth = value; }
        }

        /// <summary>
        /// Vertical frequency factor; 1 at scale 100.
        /// </summary>
        public double FractalHeight
        {
            get { return fractalHeight; }
            set { fractalHeight = value; }
        }

        /// <summary>
        /// Position of the noise in pixels; the pattern moves with it.
        /// </summary>
        public double FractalX
        {
            get { return fractalX; }
            set { fractalX = value; }
        }

        public double FractalY
        {
            get { return fractalY; }
            set { fractalY = value; }
        }

        public Size ImageSize
        {
            get { return imageSize; }
            set { imageSize = value; }
        }

        public int Octave
        {
            get { return octave; }
            set { octave = value; }
        }

        public int Seed
        {
            get { return seed; }
            set { seed = value; }
        }

        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        /// <summary>
        /// Noise generator for Seed. It is created by GetFractalNoise when it is null, and may be
        /// taken over from an earlier instance with the same seed.
        /// </summary>
        public PerlinNoise4 Noise
        {
            get { return noise; }
            set { noise = value; }
        }

        /// <summary>
        /// Noise values of a width x height block, row after row. Pixel (x, y) of the block is
        /// pixel (x + offsetX, y + offsetY) of the image, and scale is the noise distance of one
        /// pixel at fractal size 1. The values are not normalised; their range depends on the
        /// fractal type.
        /// </summary>
        public float[] GetFractalNoise(int width, int height, double scale, int offsetX, int offsetY)
        {
            if (noise == null)
            {
                noise = new PerlinNoise4(seed);
            }
            float[] result = new float[width * height];
            double sx = scale * fractalWidth;
            double sy = scale * fractalHeight;
            Action<int> row = y =>
            {
                double py = (y + offsetY - fractalY) * sy;
                for (int x = 0, i = y * width; x < width; x++, i++)
                {
                    result[i] = (float)GetValue((x + offsetX - fractalX) * sx, py);
                }
            };
            if (Parallel.CanMultiThreading)
            {
                Parallel.For(0, height, row);
            }
            else
            {
                for (int y = 0; y < height; y++)
                {
                    row(y);
                }
            }
            return result;
        }

        /// <summary>
        /// Octave sum at one point with each layer shaped by the fractal type, weighted and
        /// normalised as in PerlinNoise4.Fractal, which also describes the evolution axis.
        /// </summary>
        private double GetValue(double x, double y)
        {
            double evolution = angle / 180.0;
            double sum = 0.0;
            double weight = 1.0;
            double total = 0.0;
            int freq = 1;
            for (int i = 0; i < octave; i++)
            {
                // Each layer is read from its own slice of the third axis, off the lattice, so
                // the zeros at the lattice points of the layers do not line up into a grid.
                double n = noise.Noise(x * freq, y * freq, 0.5 + i * 0.37, evolution * freq, 2 * freq);
                switch (fractalType)
                {
                    case 1:
                        // Turbulent: folded at 0, so dark creases appear where the noise crosses it.
                        n = Math.Abs(n);
                        break;
                    case 2:
                        // String: bright thin ridges where the noise crosses 0.
                        n = (1.0 - Math.Abs(n)) * (1.0 - Math.Abs(n));
                        break;
                }
                sum += n * weight;
                total += weight * weight;
                weight *= amplitude;
                freq *= 2;
            }
            sum = total > 0.0 ? sum / Math.Sqrt(total) : 0.0;
            if (fractalType == 3)
            {
                // Sin: contour bands of the basic noise.
                sum = Math.Sin(sum * Math.PI * 2.0);
            }
            return sum;
        }

        public override bool Equals(object obj)
        {
            FractalNoisePropertyData d = obj as FractalNoisePropertyData;
            return d != null &&
                amplitude == d.amplitude &&
                angle == d.angle &&
                fractalType == d.fractalType &&
                fractalWidth == d.fractalWidth &&
                fractalHeight == d.fractalHeight &&
                fractalX == d.fractalX &&
                fractalY == d.fractalY &&
                imageSize == d.imageSize &&
                octave == d.octave &&
                seed == d.seed &&
                threshold == d.threshold;
        }

        public override int GetHashCode()
        {
            return amplitude.GetHashCode() ^ angle.GetHashCode() ^ fractalType ^ fractalWidth.GetHashCode() ^
                fractalHeight.GetHashCode() ^ fractalX.GetHashCode() ^ fractalY.GetHashCode() ^
                imageSize.GetHashCode() ^ octave ^ seed ^ threshold.GetHashCode();
        }
    }
}
