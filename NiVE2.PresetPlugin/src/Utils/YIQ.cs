using System;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// NTSC YIQ colour on the byte scale: Y is 0..255, I about -152..152 and Q about -133..133.
    /// Converting back rounds each channel to the nearest byte (ties to even) and clamps it to
    /// 0..255.
    /// </summary>
    internal class YIQ
    {
        private double y;
        private double i;
        private double q;

        public YIQ(byte r, byte g, byte b)
        {
            y = 0.299 * r + 0.587 * g + 0.114 * b;
            i = 0.596 * r - 0.274 * g - 0.322 * b;
            q = 0.211 * r - 0.523 * g + 0.312 * b;
        }

        public double Y
        {
            get { return y; }
            set { y = value; }
        }

        public double I
        {
            get { return i; }
            set { i = value; }
        }

        public double Q
        {
            get { return q; }
            set { q = value; }
        }

        public byte ToR()
        {
            return ToByte(y + 0.956 * i + 0.621 * q);
        }

        public byte ToG()
        {
            return ToByte(y - 0.272 * i - 0.647 * q);
        }

        public byte ToB()
        {
            return ToByte(y - 1.106 * i + 1.703 * q);
        }

        private static byte ToByte(double v)
        {
            return (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
        }
    }
}
