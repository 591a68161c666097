using System.Linq;
using System.Drawing;

namespace NiVE2.Drawing {
    /// <summary>
    /// Represents a class of floating point representation as color.
    /// </summary>
    class Color3f {
        /// <summary>
        /// Same byte-to-unit factor as in Blend, about 1/255.
        /// </summary>
        private const float ToSingle = 0.0039215684f;

        /// <summary>
        /// Channels are not clamped; Blend.SetLum lets them leave 0..1 until ClipColor pulls them
        /// back. Color3f is a class, so helpers that modify one change the caller's instance.
        /// </summary>
        private float tr, tg, tb;

        /// <summary>
        /// Initialize a new instance of the Color3f class by using single bytes that represent an RGB.
        /// </summary>
        /// <param name="r">An red color component.</param>
        /// <param name="g">An green color component.</param>
        /// <param name="b">An blue color component.</param>
        public Color3f(byte r, byte g, byte b) {
            tr = r * ToSingle;
            tg = g * ToSingle;
            tb = b * ToSingle;
        }

        /// <summary>
        /// Initialize a new instance of the Color3f class by using floating point that represent an RGB.
        /// </summary>
        /// <param name="r">An red color component.</param>
        /// <param name="g">An green color component.</param>
        /// <param name="b">An blue color component.</param>
        public Color3f(float r, float g, float b) {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Initialize a new instance of the Color3f class by using color that represent an RGB.
        /// </summary>
        /// <param name="c">Represents an ARGB color.</param>
        public Color3f(Color c) {
            R = c.R * ToSingle;
            G = c.G * ToSingle;
            B = c.B * ToSingle;
        }

        /// <summary>
        /// Gets or sets a red floating point component.
        /// </summary>
        public float R {
            get {
                return tr;
            }
            set {
                tr = value;
            }
        }

        /// <summary>
        /// Gets or sets a green floating point component.
        /// </summary>
        public float G {
            get {
                return tg;
            }
            set {
                tg = value;
            }
        }

        /// <summary>
        /// Gets or sets a blue floating point component.
        /// </summary>
        public float B {
            get {
                return tb;
            }
            set {
                tb = value;
            }
        }

        /// <summary>
        /// Returns a floating point component that has the maximum value among red, green and blue.
        /// </summary>
        /// <returns>A floating point component that has the maximum value among red, green and blue.</returns>
        public float GetMax() {
            return Utils.Max(tr, tg, tb);
        }

        /// <summary>
        /// Returns a floating point component that has the minimum value among red, green and blue.
        /// </summary>
        /// <returns>A floating point component that has the minimum value among red, green and blue.</returns>
        public float GetMin() {
            return Utils.Min(tr, tg, tb);
        }

        /// <summary>
        /// Returns a y luminance component of an YIQ color model.
        /// </summary>
        /// <returns>A y luminance component of an YIQ color model.</returns>
        public float GetLuminance() {
            // The weights add up to about 1, so a grey (v, v, v) has luminance v and stays on the
            // 0..1 scale.
            return R * 0.298912f + G * 0.586611f + B * 0.114478f;
        }

        /// <summary>
        /// Returns a System.Drawing.Color that has specifies an ARGB color.
        /// </summary>
        /// <returns>Represents an ARGB color.</returns>
        public Color ToColor() {
            // Scales back to bytes. FromArgb with three components gives an opaque colour, and
            // Blend uses only its R, G and B.
            return Color.FromArgb((int)Utils.RoundToByte(R * 255f),
                (int)Utils.RoundToByte(G * 255f),
                (int)Utils.RoundToByte(B * 255f));
        }

        /// <summary>
        /// Returns a floating point component that has the saturation among red, green and blue.
        /// </summary>
        /// <returns>The difference between the maximum and the minimum value among red, green and blue.</returns>
        public float GetSaturation() {
            // The spread between the largest and smallest channel: 0 for grey and 1 for a pure
            // primary. SetSat takes this same measure as its target.
            return Utils.Max(R, G, B) - Utils.Min(R, G, B);
        }
    }
}
