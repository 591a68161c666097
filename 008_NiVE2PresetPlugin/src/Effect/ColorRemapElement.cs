using NiVE2.PresetPlugin.Utils;
using System.Drawing;

namespace NiVE2.PresetPlugin.Effect {
	/// <summary>
	/// One colour-remap entry, holding a phase in degrees and a colour with its alpha taken from
	/// the transparency value.
	/// </summary>
	class ColorRemapElement {
		public double Phase;
		public Color Color = new Color();

		public ColorRemapElement(ColorRemapPropertySet property) {
			this.Phase = property.Phase.Angle;
			this.Color = Color.FromArgb(Util.RoundToEvenByte(property.Transparent.DoubleValue * 2.55), property.Color.Color);
			// A negative phase is wrapped into the range 0 to 360, so -90 becomes 270 and -450
			// becomes 270.
			if (this.Phase < 0) {
				this.Phase %= -360;
				this.Phase = 360 + this.Phase;
			}
		}
	}
}
