using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Light whose colour runs linearly from the first colour at position 0 to the second at
    /// position 1 while its intensity fades linearly from power to nothing (lens-flare stripes).
    /// It is added to the canvas.
    /// </summary>
    internal class LinearGradientLightPen : ColorPenBase
    {
        private Color color1;
        private Color color2;
        private float power;

        public LinearGradientLightPen(Color color1, Color color2, float power)
        {
            this.color1 = color1;
            this.color2 = color2;
            this.power = power;
        }

        protected override BlendMethod Method
        {
            get { return Blend.Add; }
        }

        public override Color GetColor(float position)
        {
            float q = 1f - position;
            return Light(
                color1.R * q + color2.R * position,
                color1.G * q + color2.G * position,
                color1.B * q + color2.B * position,
                power * q);
        }
    }
}
