using System.Drawing;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Light of one colour in a band: full power from start to start + width, falling linearly to
    /// nothing over softness on both sides. Example: start 0.95, width 0 and softness 0.05 give a
    /// thin ring peaking at 0.95 and gone at 0.9 and 1. It is added to the canvas.
    /// </summary>
    internal class RingPen : ColorPenBase
    {
        private Color color;
        private float start;
        private float width;
        private float softness;
        private float power;

        public RingPen(Color color, float start, float width, float softness, float power)
        {
            this.color = color;
            this.start = start;
            this.width = width;
            this.softness = softness;
            this.power = power;
        }

        protected override BlendMethod Method
        {
            get { return Blend.Add; }
        }

        public override Color GetColor(float position)
        {
            return Light(color.R, color.G, color.B, power * Band(position, start, start + width, softness));
        }

        /// <summary>
        /// 1 between from and to, falling linearly to 0 over softness outside them.
        /// </summary>
        internal static float Band(float position, float from, float to, float softness)
        {
            float d;
            if (position < from)
            {
                d = from - position;
            }
            else if (position > to)
            {
                d = position - to;
            }
            else
            {
                return 1f;
            }
            if (d >= softness)
            {
                return 0f;
            }
            return 1f - d / softness;
        }
    }
}
