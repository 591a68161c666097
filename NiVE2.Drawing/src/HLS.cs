/*
 * Converts an RGB colour to hue, lightness and saturation and back. Hue is kept in degrees, and
 * lightness and saturation as fractions from 0 to 1. The constructors do the conversion once, the
 * properties wrap or clamp later edits, and ToRgb rebuilds a Color from the current fields.
 */
using System.Drawing;

namespace NiVE2.Drawing
{
	public class HLS
	{
		float h;
		float l;
		float s;
		
		public HLS(Color c) : this(c.R, c.G, c.B){}
		public HLS(byte r, byte g, byte b)
		{
			float R = r / 255f;
			float G = g / 255f;
			float B = b / 255f;
			float max = Utils.Max(R, G, B);
			float min = Utils.Min(R, G, B);
			l = (max + min) * 0.5f;
			// When all channels are equal the colour is grey, so h and s keep their default of 0.
			if (max != min) {
				float div = max - min;
				if (l > 0.5f) {
					s = div / (2.0f - max - min);
				} else {
					s = div / (max + min);
				}
				// Hue comes from whichever channel is largest. For pure red (255,0,0) this gives
				// max 1, min 0, l 0.5, s 1 and h 0.
				if (R == max) {
					h = Rotate((max - B - (max - G)) / div * 60);
				} else if (G == max) {
					h = Rotate((2.0f + (max - R - (max - B)) / div) * 60);
				} else {
					h = Rotate((4.0f + (max - G - (max - R)) / div) * 60);
				}
			}
		}
		
		public float H
		{
			set
			{
				h = Rotate(value);
			}
			get
			{
				return h;
			}
		}
		public float L
		{
			set
			{
				l = Utils.Max(Utils.Min(value, 1.0f), 0);
			}
			get
			{
				return l;
			}
		}
		public float S
		{
			set
			{
				s = Utils.Max(Utils.Min(value, 1.0f), 0);
			}
			get
			{
				return s;
			}
		}
		
		public Color ToRgb() {
			float max = 0;
			if (l <= 0.5f) {
				max = l * (1.0f + s);
			} else {
				max = l * (1 - s) + s;
			}
			float min = 2.0f * l - max;
			if (s == 0) {
				int c = Utils.RoundToInt(l * 255f);
				return Color.FromArgb(c, c, c);
			}
			
			// Each channel samples the same trapezoid shifted by 120 degrees. For h 0, l 0.5, s 1
			// the max is 1 and the min is 0, so red reads th 120 (255), green reads 0 (0) and blue
			// reads 240 (0).
			return Color.FromArgb(ToRGBElement(max, min, Rotate(h + 120)),
			                      ToRGBElement(max, min, h),
			                      ToRGBElement(max, min, Rotate(h - 120)));
		}
		
		int ToRGBElement(float max, float min, float th) {
			if (th < 60) {
				return Utils.RoundToInt((min + (max - min) * th / 60) * 255);
			} else if (th < 180) {
				return Utils.RoundToInt(max * 255);
			} else if (th < 240) {
				return Utils.RoundToInt((min + (max - min) * (240 - th) / 60) * 255);
			} else {
				return Utils.RoundToInt(min * 255);
			}
		}
		
		/// <summary>
		/// Wraps by a single turn only, so inputs below -360 or above 720 stay out of range, and
		/// exactly 360 is returned unchanged.
		/// </summary>
		float Rotate(float value) {
			if (value > 360) {
				return value - 360;
			} else if (value < 0) {
				return value + 360;
			}
			return value;
		}
	}
}
