using System;
using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Glow whose colour runs linearly from the inner colour at position 0 to the outer colour at
    /// position 1, with intensity power * (1 - position)^gamma. A large gamma keeps the light close
    /// to the centre: with gamma 26.1 it is down to a quarter at position 0.05. It is added to the
    /// canvas.
    /// </summary>
    internal class GammaGradientLightPen : ColorPenBase
    {
        private Color inner;
        private Color outer;
        private double gamma;
        private float power;

        public GammaGradientLightPen(Color inner, Color outer, double gamma, float power)
        {
            this.inner = inner;
            this.outer = outer;
            this.gamma = gamma;
            this.power = power;
        }

        protected override BlendMethod Method
        {
            get { return Blend.Add; }
        }

        public override Color GetColor(float position)
        {
            float q = 1f - position;
            if (q <= 0f)
            {
                return Color.Transparent;
            }
            return Light(
                inner.R * q + outer.R * position,
                inner.G * q + outer.G * position,
                inner.B * q + outer.B * position,
                power * (float)Math.Pow(q, gamma));
        }
    }
}
