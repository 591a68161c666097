using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Light of one colour that fades linearly from power at position 0 to nothing at position 1
    /// (lens-flare spikes). It is added to the canvas.
    /// </summary>
    internal class LinearLightPen : ColorPenBase
    {
        private Color color;
        private float power;

        public LinearLightPen(Color color, float power)
        {
            this.color = color;
            this.power = power;
        }

        protected override BlendMethod Method
        {
            get { return Blend.Add; }
        }

        public override Color GetColor(float position)
        {
            return Light(color.R, color.G, color.B, power * (1f - position));
        }
    }
}
