using System;
using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// A pen gives the colour of a stroke at a position along it and puts that colour on a BGRA
    /// buffer. The position runs from 0 at the start of the stroke (the first point of a line, or
    /// the centre of a circle) to 1 at its end (the last point, or the rim).
    /// </summary>
    internal abstract class ColorPenBase
    {
        /// <summary>
        /// Colour at position (0..1). The alpha is the coverage of the colour.
        /// </summary>
        public abstract Color GetColor(float position);

        /// <summary>
        /// How the colour is put on the buffer. Pens paint over it; light pens override this with
        /// Blend.Add.
        /// </summary>
        protected virtual BlendMethod Method
        {
            get { return Blend.Normal; }
        }

        /// <summary>
        /// Blends the colour at position into the pixel that starts at offset. opacity (0..1)
        /// scales the alpha, e.g. for the partial coverage of an anti-aliased pixel. Nothing is
        /// written when the resulting alpha is 0.
        /// </summary>
        public void Draw(byte[] data, int offset, float position, float opacity = 1f)
        {
            Color c = GetColor(position);
            int a = (int)(c.A * opacity + 0.5f);
            if (a > 0)
            {
                Method(data, c.R, c.G, c.B, (byte)Math.Min(a, 255), offset);
            }
        }

        /// <summary>
        /// Colour of a light of the given colour and intensity. Up to 1 the intensity becomes the
        /// alpha; above 1 the alpha is full and the channels are brightened, clamped at 255.
        /// Example: (200, 100, 0) at 1.5 gives (255, 150, 0) at alpha 255.
        /// </summary>
        protected static Color Light(float r, float g, float b, float intensity)
        {
            if (intensity <= 0f)
            {
                return Color.Transparent;
            }
            if (intensity <= 1f)
            {
                return Color.FromArgb(ToByte(intensity * 255f), ToByte(r), ToByte(g), ToByte(b));
            }
            return Color.FromArgb(255, ToByte(r * intensity), ToByte(g * intensity), ToByte(b * intensity));
        }

        /// <summary>
        /// Rounds to the nearest byte and clamps to 0..255.
        /// </summary>
        protected static byte ToByte(float v)
        {
            if (v <= 0f)
            {
                return 0;
            }
            if (v >= 255f)
            {
                return 255;
            }
            return (byte)(v + 0.5f);
        }
    }
}
