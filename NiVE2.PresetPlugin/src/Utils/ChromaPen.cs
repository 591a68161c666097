using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Rainbow ring: between inner and outer the hue runs from violet (inner) through blue, green
    /// and yellow to red (outer) at full power; outside them the end colour falls linearly to
    /// nothing over softness. It is added to the canvas.
    /// </summary>
    internal class ChromaPen : ColorPenBase
    {
        private float inner;
        private float outer;
        private float softness;
        private float power;

        public ChromaPen(float inner, float outer, float softness, float power)
        {
            this.inner = inner;
            this.outer = outer;
            this.softness = softness;
            this.power = power;
        }

        protected override BlendMethod Method
        {
            get { return Blend.Add; }
        }

        public override Color GetColor(float position)
        {
            float intensity = power * RingPen.Band(position, inner, outer, softness);
            if (intensity <= 0f)
            {
                return Color.Transparent;
            }
            float t = outer > inner ? (position - inner) / (outer - inner) : 0f;
            if (t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }
            // Hue in sixths of the colour wheel: 4.5 is violet, 0 is red.
            float h = 4.5f * (1f - t);
            int sector = (int)h;
            float f = h - sector;
            float r, g, b;
            switch (sector)
            {
                case 0: r = 1f; g = f; b = 0f; break;
                case 1: r = 1f - f; g = 1f; b = 0f; break;
                case 2: r = 0f; g = 1f; b = f; break;
                case 3: r = 0f; g = 1f - f; b = 1f; break;
                default: r = f; g = 0f; b = 1f; break;
            }
            return Light(r * 255f, g * 255f, b * 255f, intensity);
        }
    }
}
