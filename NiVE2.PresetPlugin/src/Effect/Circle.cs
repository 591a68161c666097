/*
 * Draws a filled disc or ring of one colour onto a video layer's image and blends each pixel
 * through a selectable blend method. Initialize stores the layer, and the default-property,
 * control and image methods all read its bounds or ResolutionRate, so Initialize must run before
 * them. ProcessingImage looks up the properties built by GetDefaultProperty by key and multiplies
 * every length by ResolutionRate. It then turns the selected edge mode into a solid band between
 * two distances, with a linear soft ramp on each side, and walks every pixel of the region of
 * interest, splitting the rows across threads when threading is available. An inverted flag swaps
 * which side of the band receives the colour, and audio is not supported.
 */
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using System;
using System.Drawing;
using System.Windows.Forms;
using Parallel = NiVE2.Utils.Threading.Parallel;

namespace NiVE2.PresetPlugin.Effect {
	public class Circle : EffectBase {
		/// <summary>
		/// Layer supplied by Initialize; GetDefaultProperty, GetControl and ProcessingImage
		/// dereference it, so they need Initialize to have run first.
		/// </summary>
		ILayer l;

		public override string PluginName {
			get {
				return "\u5186";
			}
		}

		public override string Author {
			get {
				return "plugin-author";
			}
		}

		public override string InfoLink {
			get {
				return "";
			}
		}

		public override string Description {
			get {
				return "\u5186\u3092\u63cf\u753b\u3057\u307e\u3059\u3002";
			}
		}

		public override string Category {
			get {
				return "\u63cf\u753b";
			}
		}

		public override bool IsAudioEffect {
			get {
				return false;
			}
		}

		public override bool IsVideoEffect {
			get {
				return true;
			}
		}

		public override void Initialize(ILayer layer) {
			this.l = layer;
		}

		public override object SaveInnerData() {
			return null;
		}

		public override void LoadInnerData(object data) {
		}

		public override PropertyBase[] GetDefaultProperty() {
			RectangleF r = this.l.GetImageBounds(0);
			// ProcessingImage multiplies stored lengths by ResolutionRate, so the default centre
			// divides by it: bounds of 640 by 480 at a rate of 0.5 store (640, 480), which
			// ProcessingImage scales back to pixel (320, 240), the image centre.
			PointF p = new PointF((float)(r.Width / this.l.ResolutionRate * 0.5), (float)(r.Height / this.l.ResolutionRate * 0.5));
			// These keys are the ones ProcessingImage looks up, and the index of the five-entry
			// selectable list picks its switch cases 0 to 4.
			return new PropertyBase[] {
				new VertexProperty("\u4e2d\u5fc3\u70b9", p, double.MaxValue, double.MinValue),
				new NumberProperty("\u534A\u5F84", 75.0, float.MaxValue, 0.0),
				new SelectableProperty("\u30A8\u30C3\u30B8", 0, new string[]{ "\u306a\u3057", "\u30A8\u30C3\u30B8\u306E\u534A\u5F84", "\u592A\u3055", "\u592A\u3055*\u534A\u5F84", "\u592A\u3055&\u307C\u304B\u3057*\u534A\u5F84" }),
				new NumberProperty("\u592A\u3055", 10.0, float.MaxValue, 0.0),
				new NumberProperty("\u5916\u5074\u306E\u307C\u304B\u3057", 0.0, float.MaxValue, 0.0),
				new NumberProperty("\u5185\u5074\u306E\u307C\u304B\u3057", 0.0, float.MaxValue, 0.0),
				new BooleanProperty("\u5186\u3092\u53CD\u8EE2", false),
				new ColorProperty("\u30AB\u30E9\u30FC", Color.White),
				new NumberProperty("\u4E0D\u900f\u660e\u5EA6", 100, 100, 0),
				new SelectableProperty("\u30D6\u30EC\u30F3\u30C9\u30E2\u30FC\u30C9", 0, Util.BlendMode)
			};
		}

		public override PropertyEditControlBase[] GetControl() {
			// Each control is bound to a property from GetDefaultProperty by the same key; the
			// nest begin and end controls group the two controls whose values become outerSoft and
			// innerSoft, and the length controls receive ResolutionRate.
			return new PropertyEditControlBase[] {
				new VertexPropertyEditControl("\u4e2d\u5fc3\u70b9", this.l.ResolutionRate),
				new NumberPropertyEditControl("\u534A\u5F84", this.l.ResolutionRate),
				new SelectablePropertyEditControl("\u30A8\u30C3\u30B8"),
				new NumberPropertyEditControl("\u592A\u3055", this.l.ResolutionRate),
				new PropertyNestBeginControl("\u307C\u304B\u3057"),
				new NumberPropertyEditControl("\u5916\u5074\u306E\u307C\u304B\u3057", this.l.ResolutionRate),
				new NumberPropertyEditControl("\u5185\u5074\u306E\u307C\u304B\u3057", this.l.ResolutionRate),
				new PropertyNestEndControl(),
				new BooleanPropertyEditControl("\u5186\u3092\u53CD\u8EE2"),
				new ColorPropertyEditControl("\u30AB\u30E9\u30FC"),
				new NumberPropertyEditControl("\u4E0D\u900f\u660e\u5EA6", 1, NumberPropertyEditControlType.Double),
				new SelectablePropertyEditControl("\u30D6\u30EC\u30F3\u30C9\u30E2\u30FC\u30C9")
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
			// The region of interest is passed through unchanged.
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
			// Opacity runs from 0 to 100 and becomes a byte, so 100 gives 255 and 50 gives 127.
			var p = ((NumberProperty)property["\u4E0D\u900f\u660e\u5EA6"]).DoubleValue * 255 / 100;
			byte ta = Util.CastToByte(p);
			// A zero opacity byte draws nothing, so the image is returned untouched.
			if (ta <= 0) {
				return image;
			}
			float outerSoft = ((NumberProperty)property["\u5916\u5074\u306E\u307C\u304B\u3057"]).SingleValue * (float)this.l.ResolutionRate;
			float innerSoft = ((NumberProperty)property["\u5185\u5074\u306E\u307C\u304B\u3057"]).SingleValue * (float)this.l.ResolutionRate;
			float r = ((NumberProperty)property["\u534A\u5F84"]).SingleValue * (float)this.l.ResolutionRate;
			float t = ((NumberProperty)property["\u592A\u3055"]).SingleValue * (float)this.l.ResolutionRate;
			// startPoint and endPoint bound the band drawn at full opacity; each case below moves
			// them inward by half a softness so that each soft ramp is centred on the unsoftened
			// edge.
			float startPoint = 0, endPoint = r;
			switch (((SelectableProperty)property["\u30A8\u30C3\u30B8"]).Selected) {
			case 1:
				// Mode 1 treats r and t as two distances and takes the smaller as start and the
				// larger as end, so the band lies between them whichever is larger.
				if (t > r) {
					startPoint = r;
					endPoint = t;
				} else {
					startPoint = t;
					endPoint = r;
				}
				startPoint += innerSoft * 0.5f;
				endPoint -= outerSoft * 0.5f;
				break;
			case 2:
				// With t and both softness values not above zero the band would be empty, so
				// nothing is drawn.
				if (!((t > 0) || (outerSoft > 0) || (innerSoft > 0))) {
					return image;
				}
				// Mode 2 centres a band of width t on r, clamped at the centre: r 75 and t 10 give
				// 70 to 80, while r 3 and t 10 start at 0.
				t *= 0.5f;
				startPoint = Util.Max(r - t, 0) + innerSoft * 0.5f;
				endPoint = r + t - outerSoft * 0.5f;
				break;
			case 3:
				if (!((t > 0) || (outerSoft > 0) || (innerSoft > 0))) {
					return image;
				}
				// Mode 3 reads t as a percentage of r: r 75 and t 10 give a half-width of 3.75, so
				// the band runs from 71.25 to 78.75.
				t = t * 0.5f * r * 0.01f;
				startPoint = Util.Max(r - t, 0) + innerSoft * 0.5f;
				endPoint = r + t - outerSoft * 0.5f;
				break;
			case 4:
				if (!((t > 0) || (outerSoft > 0) || (innerSoft > 0))) {
					return image;
				}
				// Mode 4 also scales both softness values as a percentage of r before building the
				// band as mode 3 does.
				innerSoft *= r * 0.01f;
				outerSoft *= r * 0.01f;
				t = t * 0.5f * r * 0.01f;
				startPoint = Util.Max(r - t, 0) + innerSoft * 0.5f;
				endPoint = r + t - outerSoft * 0.5f;
				break;
			default:
				// The default fills from the centre out to r; innerSoft is zeroed so there is no
				// inner ramp, and only the outer edge is softened around r.
				innerSoft = 0;
				endPoint = r - outerSoft * 0.5f;
				break;
			}
			int x = roi.Interest.Left;
			int y = roi.Interest.Top;
			// Right and Bottom serve as exclusive loop ends.
			int width = roi.Interest.Right;
			int height = roi.Interest.Bottom;
			int imageWidth = image.Width;
			PointF c = ((VertexProperty)property["\u4E2D\u5FC3\u70B9"]).PointFValue;
			// The centre is scaled to pixels and shifted by the region's image offset, so
			// distances are measured in the same coordinates as the loop indices.
			float cx = c.X * (float)this.l.ResolutionRate + roi.ImageX, cy = c.Y * (float)this.l.ResolutionRate + roi.ImageY;
			var clr = ((ColorProperty)property["\u30AB\u30E9\u30FC"]).Color;
			var method = Util.GetBlendMethod(((SelectableProperty)property["\u30D6\u30EC\u30F3\u30C9\u30E2\u30FC\u30C9"]).Selected);
			// outer and inner bound the whole affected area, which is the band plus a full
			// softness ramp on each side, with inner kept at zero or above.
			float outer = endPoint + outerSoft;
			float inner = Util.Max(startPoint - innerSoft, 0);
			var data = image.GetData();
			byte r1 = clr.R;
			byte g1 = clr.G;
			byte b1 = clr.B;
			if (((BooleanProperty)property["\u5186\u3092\u53CD\u8EE2"]).Boolean) {
				if (Parallel.CanMultiThreading) {
					// Rows may run in any order here, so each row derives dy from h instead of
					// incrementing it as the sequential loop does.
					Parallel.For(y, height, h => {
						float dy = h - cy;
						float dx = x - cx;
						float dist;
						// i is a byte offset at four bytes per pixel; it steps by 4 along the row
						// while dx moves one pixel.
						for (int w = x, i = h * imageWidth + x << 2; w < width; w++, i += 4, dx++) {
							dist = (float)Math.Sqrt(dx * dx + dy * dy);
							if (dist <= outer && dist >= inner) {
								// Inverted: the solid band gets alpha 0, anything outside outer or
								// inside inner gets the full ta, and ramp pixels take the
								// complement of the normal ramp.
								if (dist < startPoint || dist > endPoint) {
									float alpha = 1;
									if (dist < startPoint) {
										// Linear ramp: startPoint 70 and innerSoft 10 with dist 65
										// give 0.5, and dist at inner, 60, gives 0.
										alpha *= 1.0f - (startPoint - dist) / innerSoft;
									}
									if (dist > endPoint) {
										alpha *= 1.0f - (dist - endPoint) / outerSoft;
									}
									alpha = 1.0f - alpha;
									method(data, r1, g1, b1, Util.CastToByte(ta * alpha), i);
								} else {
									method(data, r1, g1, b1, 0, i);
								}
							} else {
								method(data, r1, g1, b1, ta, i);
							}
						}
					});
				} else {
					float dy = y - cy;
					for (int h = y; h < height; h++) {
						float dx = x - cx;
						float dist;
						for (int w = x, i = (h * imageWidth + x) << 2; w < width; w++, i += 4, dx++) {
							dist = (float)Math.Sqrt(dx * dx + dy * dy);
							if (dist <= outer && dist >= inner) {
								if (dist < startPoint || dist > endPoint) {
									float alpha = 1;
									if (dist < startPoint) {
										alpha *= 1.0f - (startPoint - dist) / innerSoft;
									}
									if (dist > endPoint) {
										alpha *= 1.0f - (dist - endPoint) / outerSoft;
									}
									alpha = 1.0f - alpha;
									method(data, r1, g1, b1, Util.CastToByte(ta * alpha), i);
								} else {
									method(data, r1, g1, b1, 0, i);
								}
							} else {
								method(data, r1, g1, b1, ta, i);
							}
						}
						// dy advances one pixel per row to keep pace with h.
						dy++;
					}
				}
			} else {
				if (Parallel.CanMultiThreading) {
					Parallel.For(y, height, h => {
						float dy = h - cy;
						float dx = x - cx;
						float dist;
						for (int w = x, i = h * imageWidth + x << 2; w < width; w++, i += 4, dx++) {
							dist = (float)Math.Sqrt(dx * dx + dy * dy);
							if (dist <= outer && dist >= inner) {
								// Normal mode: the full ta inside the band, a linear ramp across
								// the softness zones, and alpha 0 beyond them.
								if (dist >= startPoint && dist <= endPoint) {
									method(data, r1, g1, b1, ta, i);
								} else {
									float alpha = 1;
									if (dist < startPoint) {
										alpha *= 1.0f - (startPoint - dist) / innerSoft;
									}
									if (dist > endPoint) {
										alpha *= 1.0f - (dist - endPoint) / outerSoft;
									}
									method(data, r1, g1, b1, Util.CastToByte(ta * alpha), i);
								}
							} else {
								method(data, r1, g1, b1, 0, i);
							}
						}
					});
				} else {
					float dy = y - cy;
					for (int h = y; h < height; h++) {
						float dx = x - cx;
						float dist;
						for (int w = x, i = (h * imageWidth + x) << 2; w < width; w++, i += 4, dx++) {
							dist = (float)Math.Sqrt(dx * dx + dy * dy);
							if (dist <= outer && dist >= inner) {
								if (dist >= startPoint && dist <= endPoint) {
									method(data, r1, g1, b1, ta, i);
								} else {
									float alpha = 1;
									if (dist < startPoint) {
										alpha *= 1.0f - (startPoint - dist) / innerSoft;
									}
									if (dist > endPoint) {
										alpha *= 1.0f - (dist - endPoint) / outerSoft;
									}
									method(data, r1, g1, b1, Util.CastToByte(ta * alpha), i);
								}
							} else {
								method(data, r1, g1, b1, 0, i);
							}
						}
						dy++;
					}
				}
			}
			return image;
		}

		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
			// The effect declares itself video-only, so audio processing throws.
			throw new NotSupportedException();
		}

		public override void Dispose() {
		}
	}
}
