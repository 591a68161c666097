using System;
using System.Linq;
using System.Drawing;

namespace NiVE2.Drawing {
    /// <summary>
    /// Provides methods for compositing the foreground color with the background color.
    /// </summary>
    public static class Blend {
        /// <summary>
        /// About 1/255. Multiplying a byte by it maps 0..255 onto roughly 0..1, and every mode here
        /// works on that scale before scaling back by 255.
        /// </summary>
        private const float ToSingle = 0.0039215684f;

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Normal(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // A fully opaque foreground hides the background completely, so the plain copy in
            // Replace gives the same pixel without the float work.
            if (ta != 255) {
                // The pixel is laid out blue, green, red, alpha from index l. The old alpha is
                // read here, before the last write below overwrites it.
                float back_a = back[l + 3] * ToSingle;
                float fore_a = ta * ToSingle;
                // Source-over coverage of both layers. With back alpha 255 and ta 128 this is 1 +
                // 0.502 - 0.502 = 1, so an opaque background stays opaque.
                float dest_a = back_a + fore_a - back_a * fore_a;

                float inverse = 1f / dest_a;
                // Straight colour: each channel is weighted by its coverage and divided by the
                // result alpha. Example: opaque background blue 100, tb 200, ta 128 gives
                // 200*0.502 + 0.498*100 = 150.2, stored as 150.
                back[l] = Utils.RoundToByte((tb * fore_a + (1f - fore_a) * back[l] * back_a) * inverse);
                back[l + 1] = Utils.RoundToByte((tg * fore_a + (1f - fore_a) * back[l + 1] * back_a) * inverse);
                back[l + 2] = Utils.RoundToByte((tr * fore_a + (1f - fore_a) * back[l + 2] * back_a) * inverse);
                back[l + 3] = Utils.RoundToByte(dest_a * 255);
            } else Blend.Replace(back, tr, tg, tb, ta, l);
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        /// <param name="method">Specifies the blend method to use.</param>
        private static void CompositeBlend(byte[] back, byte tr, byte tg, byte tb, byte ta, int l, InternalBlendMethod method) {
            // Shared by the per-channel modes. method receives the foreground and background byte
            // of one channel and returns the blended value on the 0..255 scale.
            float back_a = back[l + 3] * ToSingle;
            float fore_a = ta * ToSingle;
            // comp is the area both layers cover, where the mode's result shows. fore_a - comp is
            // foreground only and back_a - comp is background only. The three weights add up to
            // dest_a, so dividing by it gives their weighted average.
            float comp = fore_a * back_a;
            float dest_a = back_a + fore_a - comp;

            // Example: an opaque foreground over a background at alpha 0.5 gives comp 0.5,
            // foreground-only 0.5, background-only 0 and dest_a 1. Each channel is then half blend
            // result and half foreground.
            float inverse = 1f / dest_a;
            // Each channel reads its own old background byte, for method and for the
            // background-only term, before overwriting it. The channels are independent, so their
            // order does not matter.
            back[l] = Utils.RoundToByte((comp * method(tb, back[l]) + (fore_a - comp) * tb + (back_a - comp) * back[l]) * inverse);
            back[l + 1] = Utils.RoundToByte((comp * method(tg, back[l + 1]) + (fore_a - comp) * tg + (back_a - comp) * back[l + 1]) * inverse);
            back[l + 2] = Utils.RoundToByte((comp * method(tr, back[l + 2]) + (fore_a - comp) * tr + (back_a - comp) * back[l + 2]) * inverse);
            back[l + 3] = Utils.RoundToByte(dest_a * 255);
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        /// <param name="c">Represents an ARGB color.</param>
        private static void CompositeHlsBlend(byte[] back, byte tr, byte tg, byte tb, byte ta, int l, Color c) {
            // Same weighting as CompositeBlend, except the overlap area takes the whole
            // precomputed colour c instead of a per-channel result.
            float back_a = back[l + 3] * ToSingle;
            float fore_a = ta * ToSingle;
            float dest_a = back_a + fore_a - back_a * fore_a;

            float inverse = 1f / dest_a;
            float comp = fore_a * back_a;
            back[l] = Utils.RoundToByte((comp * c.B + (fore_a - comp) * tb + (back_a - comp) * back[l]) * inverse);
            back[l + 1] = Utils.RoundToByte((comp * c.G + (fore_a - comp) * tg + (back_a - comp) * back[l + 1]) * inverse);
            back[l + 2] = Utils.RoundToByte((comp * c.R + (fore_a - comp) * tr + (back_a - comp) * back[l + 2]) * inverse);
            back[l + 3] = Utils.RoundToByte(dest_a * 255);
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Replace(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Written blue, green, red, alpha. The foreground replaces the pixel including its
            // alpha, even when ta is below 255.
            back[l] = tb;
            back[l + 1] = tg;
            back[l + 2] = tr;
            back[l + 3] = ta;
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Add(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // The sum of two bytes can reach 510, so it is capped at 255.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend add
                return Utils.Min(fc + bc, 0xFF);
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Subtract(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Foreground minus background, not the reverse; negative results become 0.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend subtract
                return Utils.Max(fc - bc, 0x00);
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Multiply(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Dividing by about 255 keeps the product on the byte scale: 255 with 128 gives about
            // 128, and 0 with anything gives 0.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend multiply
                return fc * bc * ToSingle;
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Screen(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Multiply on inverted values, inverted back, so the result is never darker than
            // either input.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend screen
                return (1f - (1f - bc * ToSingle) * (1f - fc * ToSingle)) * 255f;
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Overlay(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Overlay picks its branch by the background value. HardLight uses the same
                // multiply and screen halves but picks by the foreground.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend overlay
                if (dest < 0.5f) {
                    return 2f * dest * src * 255f;
                } else {
                    return (1f - 2f * (1f - dest) * (1f - src)) * 255f;
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void HardLight(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Same halves as Overlay, but the branch depends on the foreground value src.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend hardlight
                if (src < 0.5) {
                    return 2f * dest * src * 255f;
                } else {
                    return (1f - 2f * (1f - dest) * (1f - src)) * 255f;
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void SoftLight(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // The exponent is above 1 for src below 0.5, which darkens, and at most 1
                // otherwise, which lightens. dest 0 stays 0 and dest 1 stays 1 in both branches.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend softlight
                if (src < 0.5) {
                    // Example: dest 0.5 with src 0.25 gives 0.5^1.5, about 0.354, or roughly 90.
                    return (float)(Math.Pow(dest, 2d * (1d - src)) * 255d);
                } else {
                    // src is at least 0.5 here, so the exponent lies in (0.5, 1] and the result is
                    // never below dest.
                    return (float)(Math.Pow(dest, 1d / (2d * src)) * 255d);
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void VividLight(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Burn-style for the darker half of the foreground and dodge-style for the lighter
                // half, each with src rescaled to 0..2.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                if (src < 0.5f) {
                    src *= 2f;
                    // When src is 0 this test always holds because dest is at most 1, so the
                    // division below never gets a zero denominator.
                    if (dest <= 1f - src) {
                        return 0f;
                    } else {
                        return ((dest - (1f - src)) / src) * 255f;
                    }
                } else {
                    src *= 2f;
                    // When 2 - src is 0 this test fails for every dest, so the division below
                    // never divides by zero.
                    if (dest < 2f - src) {
                        return (dest / (2f - src)) * 255f;
                    } else {
                        return 255f;
                    }
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void LinearLight(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Both branches compute dest + 2*src - 1 and clamp it to 0..255; the split only
                // decides which bound can be reached. Example: dest 0.5, src 0.75 gives 1.0, so
                // 255.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                if (src < 0.5f) {
                    src *= 2f;
                    if (dest < 1f - src) {
                        return 0f;
                    } else {
                        return (src + dest - 1f) * 255f;
                    }
                } else {
                    src *= 2f;
                    if (dest < 2f - src) {
                        return (src + dest - 1f) * 255f;
                    } else {
                        return 255f;
                    }
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void PinLight(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // The darker half of the foreground keeps the smaller of dest and 2*src, the
                // lighter half the larger of dest and 2*src - 1. Example: src 0.25, dest 0.8 gives
                // 0.5, about 128.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                if (src < 0.5f) {
                    src *= 2f;
                    if (src < dest) {
                        return src * 255f;
                    } else {
                        return dest * 255f;
                    }
                } else {
                    src *= 2f;
                    if (src - 1f < dest) {
                        return dest * 255f;
                    } else {
                        return (src - 1f) * 255f;
                    }
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void ColorDodge(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // The denominator 256 - 255*src stays near 1 or more even at src 1, so it never
                // reaches zero, and Min caps the result at 1. Example: dest 0.5, src 0.5 gives 128
                // / 128.5, about 254.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend colordodge
                return (Utils.Min(1f, 256f * dest / (256f - 255f * src))) * 255f;
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void LinearDodge(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Same clamped sum as Add, computed on the 0..1 scale.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend lineardodge
                if (src + dest > 1f) {
                    return 255f;
                } else {
                    return (src + dest) * 255f;
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void ColorBurn(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Sums below 1 go to black. The src > 0 test guards the division: the last branch
                // is reached only with src 0 and dest at least 1, which stays white.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend colorburn
                if (src + dest < 1f) {
                    return 0f;
                } else {
                    if (src > 0f) {
                        // Example: dest 0.75, src 0.5 gives 1 - 0.25/0.5 = 0.5, about 128.
                        return (1f - (1f - dest) / src) * 255f;
                    } else {
                        return 255f;
                    }
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void LinearBurn(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // dest + src - 1, floored at 0. For example, 0.75 and 0.5 give 0.25, about 64.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend linearburn
                if (src + dest < 1f) {
                    return 0f;
                } else {
                    return (src + dest - 1f) * 255f;
                }
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Darken(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Chosen per channel, so the result can combine channels from both layers.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend darken
                return Utils.Min(fc, bc);
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Lighten(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend lighten
                return Utils.Max(fc, bc);
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Difference(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // The difference of two bytes can be negative; its absolute value keeps the result in
            // 0..255.
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Blend difference
                return Utils.Abs(fc - bc);
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Exclusion(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            CompositeBlend(back, tr, tg, tb, ta, l, delegate(byte fc, byte bc) {
                // Equals src + dest - 2*src*dest, so a foreground of 0.5 gives 0.5 whatever the
                // background.
                float dest = bc * ToSingle;
                float src = fc * ToSingle;

                // Blend exclusion
                return ((1f - src) * dest + (1f - dest) * src) * 255f;
            });
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Hue(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            // Hue from the foreground, with saturation and luminance from the background.
            Color3f srcHsl = new Color3f(tr, tg, tb);
            // Read as red, green, blue from the blue-first pixel.
            Color3f backHsl = new Color3f(back[l + 2], back[l + 1], back[l]);
            // Taken before any change. SetSat and SetLum modify the Color3f passed to them and
            // return that same instance.
            float lum = backHsl.GetLuminance();
            Color3f hue = SetLum(SetSat(srcHsl, backHsl.GetSaturation()), lum);
            CompositeHlsBlend(back, tr, tg, tb, ta, l, hue.ToColor());
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Saturation(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            Color3f srcHsl = new Color3f(tr, tg, tb);
            Color3f backHsl = new Color3f(back[l + 2], back[l + 1], back[l]);
            // Must come before the next line. SetSat rewrites backHsl in place, and the luminance
            // has to come from the unchanged background.
            float lum = backHsl.GetLuminance();
            Color3f sat = SetLum(SetSat(backHsl, srcHsl.GetSaturation()), lum);
            CompositeHlsBlend(back, tr, tg, tb, ta, l, sat.ToColor());
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Color(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            Color3f srcHsl = new Color3f(tr, tg, tb);
            Color3f backHsl = new Color3f(back[l + 2], back[l + 1], back[l]);
            // The foreground keeps its hue and saturation; only its luminance moves to the
            // background's.
            Color3f colour = SetLum(srcHsl, backHsl.GetLuminance());
            CompositeHlsBlend(back, tr, tg, tb, ta, l, colour.ToColor());
        }

        /// <summary>
        /// Compositing an image in the back array with the RGBA (32bpp ARGB) format.
        /// </summary>
        /// <param name="back">A back image.</param>
        /// <param name="tr">A red color component of the image.</param>
        /// <param name="tg">A green color component of the image.</param>
        /// <param name="tb">A blue color component of the image.</param>
        /// <param name="ta">A alpha color component of the image.</param>
        /// <param name="l">An index number of the back image.</param>
        public static void Luminance(byte[] back, byte tr, byte tg, byte tb, byte ta, int l) {
            Color3f srcHsl = new Color3f(tr, tg, tb);
            Color3f backHsl = new Color3f(back[l + 2], back[l + 1], back[l]);
            // Background hue and saturation with the foreground's luminance. backHsl is modified
            // in place, which is harmless because it is not read again.
            Color3f luminance = SetLum(backHsl, srcHsl.GetLuminance());
            CompositeHlsBlend(back, tr, tg, tb, ta, l, luminance.ToColor());
        }

        /// <summary>
        /// Sets the luminance of a color in the cell array.
        /// </summary>
        /// <param name="c">A color array in which to set luminance.</param>
        /// <param name="l">The desired luminance, from 0.0 to 1.0.</param>
        /// <returns>The color with the desired luminance.</returns>
        private static Color3f SetLum(Color3f c, float l) {
            // Adding the same delta to every channel shifts luminance by delta, because the
            // weights add up to about 1. Example: grey 0.2 with target 0.5 becomes grey 0.5.
            // Channels may leave 0..1, so they are clipped next.
            float delta = l - c.GetLuminance();
            c.R += delta;
            c.G += delta;
            c.B += delta;
            return ClipColor(c);
        }

        /// <summary>
        /// Clips an RGB color into the cube defined by the corners (0, 0, 0), (0, 0, 1), (0, 1, 0) ... (1, 1, 1).
        /// </summary>
        /// <param name="c">A color array in which to clip.</param>
        /// <returns>The color in the cube defined by the corners.</returns>
        private static Color3f ClipColor(Color3f c) {
            // Pulls the channels toward the luminance l, which stays unchanged, until the minimum
            // reaches 0 or the maximum reaches 1. Only one bound is handled per call: when the
            // minimum is negative, the maximum is not checked.
            float l = c.GetLuminance();
            float n = c.GetMin();
            float x = c.GetMax();

            if (n < 0f) {
                // Maps the minimum n to exactly 0, since l + (n - l)*l/(l - n) = 0.
                c.R = l + (c.R - l) * l / (l - n);
                c.G = l + (c.G - l) * l / (l - n);
                c.B = l + (c.B - l) * l / (l - n);
            } else if (x > 1f) {
                // Maps the maximum to exactly 1. Example: (1.2, 0.6, 0.6) has l about 0.78, giving
                // R 1 and G and B about 0.69.
                c.R = l + (c.R - l) * (1f - l) / (x - l);
                c.G = l + (c.G - l) * (1f - l) / (x - l);
                c.B = l + (c.B - l) * (1f - l) / (x - l);
            }

            return c;
        }

        /// <summary>
        /// Sets the saturation of a color in the cell array.
        /// </summary>
        /// <param name="c">A color array in which to set saturation.</param>
        /// <param name="s">The desired saturation.</param>
        /// <returns>The saturated color.</returns>
        private static Color3f SetSat(Color3f c, float s) {
            // Rescales so the largest channel becomes s and the smallest 0, with the middle one
            // keeping its relative place between them. Example: (0.8, 0.4, 0.2) with s 0.3 gives
            // (0.3, 0.1, 0).
            float cmin = c.GetMin();
            float cmax = c.GetMax();

            // A grey has no hue to keep, so it becomes black; a following SetLum lifts it to the
            // target luminance.
            if (cmax <= cmin) {
                c.R = 0f;
                c.G = 0f;
                c.B = 0f;
            } else {
                // With tied channels, the first match in red, green, blue order is treated as the
                // maximum.
                if (cmax == c.R) {
                    if (cmin == c.G) {
                        // The middle channel is computed before the minimum is zeroed and before
                        // the maximum is overwritten, because both appear in its formula.
                        c.B = (c.B - c.G) * s / (c.R - c.G);
                        c.G = 0f;
                    } else {
                        c.G = (c.G - c.B) * s / (c.R - c.B);
                        c.B = 0f;
                    }

                    c.R = s;
                } else if (cmax == c.G) {
                    if (cmin == c.B) {
                        c.R = (c.R - c.B) * s / (c.G - c.B);
                        c.B = 0f;
                    } else {
                        c.B = (c.B - c.R) * s / (c.G - c.R);
                        c.R = 0f;
                    }

                    c.G = s;
                } else {
                    if (cmin == c.R) {
                        c.G = (c.G - c.R) * s / (c.B - c.R);
                        c.R = 0f;
                    } else {
                        c.R = (c.R - c.G) * s / (c.B - c.G);
                        c.G = 0;
                    }

                    c.B = s;
                }
            }

            return c;
        }
    }
}
