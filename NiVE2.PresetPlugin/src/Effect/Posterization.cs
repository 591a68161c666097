/*
 * Reduces each colour channel, or the brightness, of a frame to a given number of evenly spaced
 * levels. ProcessingImage builds a 256-entry lookup table from the level count. It then rewrites
 * the pixels of the region of interest in place, splitting rows across threads when multithreading
 * is available. A level count of 256 or more leaves the image untouched.
 */
using System;
using System.Drawing.Drawing2D;

using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    public class Posterization : EffectBase {
        public override String PluginName { get { return "ポスタリゼーション"; } }
        public override String Author { get { return "taro"; } }
        public override String InfoLink { get { return ""; } }
        public override String Description { get { return "イメージの色の階調を変更します。"; } }
        public override String Category { get { return "スタイライズ"; } }

        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }
        
        public override void Initialize(ILayer layer) {
        }

        public override Object SaveInnerData() {
            return null;
        }

        public override void LoadInnerData(Object data) {
        }
        
        public override PropertyBase[] GetDefaultProperty() {
            return new PropertyBase[] {
                new NumberProperty("階調", 7, 256, 2),
                new BooleanProperty("明度による階調変更", false)
            };
        }

        public override PropertyEditControlBase[] GetControl() {
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("階調"),
                new BooleanPropertyEditControl("明度による階調変更")
            };
        }

        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, double time) {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, Roi roi, double time) {
            // Number of output levels; 256 or more would keep every input byte, so no table is
            // built and the image is returned as is.
            int tone = ((NumberProperty)property["階調"]).Int32Value;

            if (tone < 256) {
                byte[] table = new byte[256];

                // add grows by tone per input value and wraps at 256, so the output steps up about
                // every 256 / tone inputs, each step setting val to count · 255 / (tone − 1). With
                // tone 7 the first step is at input 37 (7 · 37 = 259) giving 42, the next at 74
                // giving 85, up to 255. With tone 2, inputs 0–127 map to 0 and 128–255 to 255.
                int add = 0, count = 0;
                byte val = 0;
                for (int i = 1; i < 256; i++) {
                    add += tone;
                    if (add > 255) {
                        add -= 256;
                        count++;
                        val = (byte)((255f * count) / (tone - 1));
                    }
                    table[i] = val;
                }

                byte[] src = image.GetData();
                int left = roi.Interest.Left;
                int top = roi.Interest.Top;
                int right = roi.Interest.Right;
                int bottom = roi.Interest.Bottom;
                int width = image.Width;

                // Brightness mode posterizes each pixel's luminance and passes it as a gray value
                // to Blend.Luminance; the other mode posterizes B, G and R separately.
                if (((BooleanProperty)property["明度による階調変更"]).Boolean) {
                    unsafe {
                        if (Parallel.CanMultiThreading) {
                            Parallel.For(top, bottom, (h) => {
                                int x = left;
                                int si = (h * width + x) * 4;
                                while (x < right) {
                                    // Fixed-point luminance: the weights sum to about 2^24 and are
                                    // about 0.114, 0.587 and 0.299 of it, so the top byte of the
                                    // sum is the 0–255 luminance. For bright pixels the int sum
                                    // passes the int range; the cast to uint keeps the same bits,
                                    // so white still shifts down to 255.
                                    byte val1 = table[(byte)((uint)(src[si] * 1920622 + src[si + 1] * 9841699 + src[si + 2] * 5014911) >> 24)];
                                    Drawing.Blend.Luminance(src, val1, val1, val1, 255, si);
                                    ++x;
                                    si += 4;
                                }
                            });
                        } else {
                            // The same row loop runs sequentially when multithreading is
                            // unavailable.
                            for (int y = top; y < bottom; y++) {
                                int x = left;
                                int si = (y * width + x) * 4;
                                while (x < right) {
                                    byte val1 = table[(byte)((uint)(src[si] * 1920622 + src[si + 1] * 9841699 + src[si + 2] * 5014911) >> 24)];
                                    Drawing.Blend.Luminance(src, val1, val1, val1, 255, si);
                                    ++x;
                                    si += 4;
                                }
                            }
                        }
                    }
                } else {
                    unsafe {
                        if (Parallel.CanMultiThreading) {
                            Parallel.For(top, bottom, (h) => {
                                int x = left;
                                int si = (h * width + x) * 4;
                                while (x < right) {
                                    // Only bytes 0 to 2 go through the table; alpha, byte 3, is
                                    // left as it was.
                                    src[si] = table[src[si]];
                                    src[si + 1] = table[src[si + 1]];
                                    src[si + 2] = table[src[si + 2]];
                                    ++x;
                                    si += 4;
                                }
                            });
                        } else {
                            for (int y = top; y < bottom; y++) {
                                int x = left;
                                int si = (y * width + x) * 4;
                                while (x < right) {
                                    src[si] = table[src[si]];
                                    src[si + 1] = table[src[si + 1]];
                                    src[si + 2] = table[src[si + 2]];
                                    ++x;
                                    si += 4;
                                }
                            }
                        }
                    }
                }
            }

            return image;
        }


        public override void Dispose() {
        }

        /// <summary>
        /// Audio is not supported; this effect processes video only.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase>[] property, double time) {
            throw new NotSupportedException();
        }
    }
}
