using System.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
    /// <summary>
    /// Pen of one colour along the whole stroke, painted over the canvas (wire frames).
    /// </summary>
    internal class SolidPen : ColorPenBase
    {
        private Color color;

        public SolidPen(Color color)
        {
            this.color = color;
        }

        public override Color GetColor(float position)
        {
            return color;
        }
    }
}
