using NiVE2.PresetPlugin.Utils;
using System.Drawing;

namespace NiVE2.PresetPlugin.Effect {
	/// <summary>
	/// One colour-remap entry, holding a phase in degrees and a colour.
	/// </summary>
	class ColorRemapElement {
		public double Phase;
		public Color Color = new Color();

		public ColorRemapElement(PointProperty property) {
			// A colour point at 0 to 255 stands at 0 to 360 degrees of the colour circle.
			this.Phase = property.Position * 360 / 255;
			this.Color = property.Color;
			// A negative phase is wrapped into the range 0 to 360, so -90 becomes 270 and -450
			// becomes 270.
			if (this.Phase < 0) {
				this.Phase %= -360;
				this.Phase = 360 + this.Phase;
			}
		}
	}
}
