/*
 * Recolours the region of interest of a four-byte-per-pixel bitmap from a weighted sum of each
 * pixel's first three bytes. With "トライトーン" set, it maps between the "シャドウ", "ミッドトーン" and "ハイライト"
 * colours; otherwise it maps straight from shadow to highlight. ProcessingImage picks one of eight
 * loops from three choices: tritone or duotone, exactly full or partial opacity, and whether
 * NiVE2.Utils.Threading.Parallel reports it can multithread. The parallel and serial variant of
 * each loop share the same per-pixel body and differ only in how rows are iterated. All work
 * happens in place on the array from image.GetData(), and the fourth byte of each pixel is never
 * written.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    public class MultiTone : EffectBase
    {
        public override string PluginName
        {
            get { return "マルチトーン"; }
        }

        public override string Author
        {
            get { return "taro"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "輝度を元に2色、または3色の指定された色から作成されたカラーにマップします。"; }
        }

        public override string Category
        {
            get { return "色調補正"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        /// <summary>
        /// The layer is not kept, since nothing in ProcessingImage depends on it.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
        }

        /// <summary>
        /// No inner state exists to persist, and LoadInnerData ignores its argument.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }
        
        /// <summary>
        /// ProcessingImage reads these by the same strings and casts them to these types, so keys
        /// and types here must stay in step with it and with GetControl.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new ColorProperty("ハイライト", Color.White),
                new ColorProperty("ミッドトーン", Color.SaddleBrown),
                new ColorProperty("シャドウ", Color.Black),
                new BooleanProperty("トライトーン", true),
                new NumberProperty("不透明度", 100.0, 100.0, 0.0),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new ColorPropertyEditControl("ハイライト"),
                new ColorPropertyEditControl("ミッドトーン"),
                new ColorPropertyEditControl("シャドウ"),
                new BooleanPropertyEditControl("トライトーン"),
                new NumberPropertyEditControl("不透明度", 1.0, NumberPropertyEditControlType.Double),
            };
        }

        /// <summary>
        /// Pixels are only rewritten inside the interest rectangle, so the region is returned
        /// unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // x is a byte offset and line the row stride in bytes, both at four bytes per pixel;
            // row h of the region starts at (h + y) * line + x, e.g. InterestX 10 and InterestY 2
            // in a 100-pixel-wide image give 2 * 400 + 40 = 840.
            int x = roi.InterestX << 2,
                y = roi.InterestY,
                width = roi.InterestWidth,
                height = roi.InterestHeight,
                line = image.Width << 2;
            // Opacity is the percentage scaled to 0..1, e.g. 50 gives 0.5; at zero or below the
            // method returns before any pixel or colour property is read.
            float opacity = ((NumberProperty)property["不透明度"]).SingleValue * 0.01f;
            byte[] data = image.GetData();
            bool as3 = ((BooleanProperty)property["トライトーン"]).Boolean;
            if (opacity <= 0f)
            {
                return image;
            }
            Color high = ((ColorProperty)property["ハイライト"]).Color;
            Color mid = ((ColorProperty)property["ミッドトーン"]).Color;
            Color low = ((ColorProperty)property["シャドウ"]).Color;
            if (as3)
            {
                // For tritone the mid colour is the base, and each step toward low or high is one
                // hundredth of that colour's difference from mid, because depth below spans -100
                // to 100; e.g. mid R 100 and high R 250 give highR 1.5, so depth 100 yields 250.
                float savB = mid.B,
                      savG = mid.G,
                      savR = mid.R,
                      lowB = (low.B - savB) * 0.01f,
                      lowG = (low.G - savG) * 0.01f,
                      lowR = (low.R - savR) * 0.01f,
                      highB = (high.B - savB) * 0.01f,
                      highG = (high.G - savG) * 0.01f,
                      highR = (high.R - savR) * 0.01f;
                // Only the exact value 1 skips blending with the original pixel; every other
                // positive opacity takes the blending branch.
                if (opacity == 1f)
                {
                    // Rows can run concurrently because each iteration reads and writes only the
                    // bytes of its own row, and all captured locals are read-only.
                    if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
                    {
                        int fromY = 0;
                        int toY = height;
                        NiVE2.Utils.Threading.Parallel.For(fromY, toY, h =>
                                {
                                    int s = (h + y) * line + x;
                                    for (int w = 0; w < width; ++w)
                                        {
                                        // The three bytes are weighted and summed, with weights
                                        // adding up to about 1 so the sum spans 0..255, then
                                        // divided by 1.275 and shifted by 100, so depth runs from
                                        // -100 at a sum of 0, through 0 at 127.5, to 100 at 255.
                                        float depth = (data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f) / 1.275f - 100f;
                                        // Positive depth moves from mid toward high; otherwise
                                        // depth is negated and moves toward low, so a sum of 0
                                        // gives 100 steps toward low, which is the low colour
                                        // itself, and a sum of exactly 127.5 keeps mid.
                                        if (depth > 0.0)
                                        {
                                            // The byte casts truncate toward zero rather than
                                            // round, e.g. 249.9 becomes 249.
                                            data[s] = (byte)(savB + depth * highB);
                                            data[s + 1] = (byte)(savG + depth * highG);
                                            data[s + 2] = (byte)(savR + depth * highR);
                                        }
                                        else
                                        {
                                            depth *= -1f;
                                            data[s] = (byte)(savB + depth * lowB);
                                            data[s + 1] = (byte)(savG + depth * lowG);
                                            data[s + 2] = (byte)(savR + depth * lowR);
                                        }
                                        // The three increments together move s on by four bytes to
                                        // the next pixel, stepping over the fourth byte, which
                                        // keeps its value.
                                        ++s;
                                        s += 2;
                                        ++s;
                                    }
                                });
                    }
                    else
                    {
                        // Serial path with the same per-pixel body, used when multithreading is
                        // not available.
                        for (int h = 0; h < height; ++h)
                        {
                            for (int w = 0, s = (h + y) * line + x; w < width; ++w)
                            {
                                float depth = (data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f) / 1.275f - 100f;
                                if (depth > 0.0)
                                {
                                    data[s] = (byte)(savB + depth * highB);
                                    data[s + 1] = (byte)(savG + depth * highG);
                                    data[s + 2] = (byte)(savR + depth * highR);
                                }
                                else
                                {
                                    depth *= -1f;
                                    data[s] = (byte)(savB + depth * lowB);
                                    data[s + 1] = (byte)(savG + depth * lowG);
                                    data[s + 2] = (byte)(savR + depth * lowR);
                                }
                                ++s;
                                s += 2;
                                ++s;
                            }
                        }
                    }
                }
                else
                {
                    // ia is the share kept from the original channel, e.g. opacity 0.25 gives ia
                    // 0.75, so a mapped 200 over an original 100 gives 200 * 0.25 + 100 * 0.75 =
                    // 125.
                    float ia = 1f - opacity;
                    if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
                    {
                        int fromY = 0;
                        int toY = height;
                        // Same row partitioning as the full-opacity parallel loop; each row
                        // touches only its own bytes.
                        NiVE2.Utils.Threading.Parallel.For(fromY, toY, h =>
                                {
                                    int s = (h + y) * line + x;
                                    for (int w = 0; w < width; ++w)
                                    {
                                        // depth is computed before any channel of this pixel is
                                        // written, so all three channels are mapped from the
                                        // unmodified input.
                                        float depth = (data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f) / 1.275f - 100f;
                                        if (depth > 0.0)
                                        {
                                            // Each channel reads its own original byte in the same
                                            // expression that overwrites it, so the blend mixes
                                            // with the input value rather than an already mapped
                                            // one.
                                            data[s] = (byte)((savB + depth * highB) * opacity + data[s] * ia);
                                            data[s + 1] = (byte)((savG + depth * highG) * opacity + data[s + 1] * ia);
                                            data[s + 2] = (byte)((savR + depth * highR) * opacity + data[s + 2] * ia);
                                        }
                                        else
                                        {
                                            depth *= -1f;
                                            data[s] = (byte)((savB + depth * lowB) * opacity + data[s] * ia);
                                            data[s + 1] = (byte)((savG + depth * lowG) * opacity + data[s + 1] * ia);
                                            data[s + 2] = (byte)((savR + depth * lowR) * opacity + data[s + 2] * ia);
                                        }
                                        ++s;
                                        s += 2;
                                        ++s;
                                    }
                                });
                    }
                    else
                    {
                        // Serial form of the blended tritone loop, taken when multithreading is
                        // not available.
                        for (int h = 0; h < height; ++h)
                        {
                            for (int w = 0, s = (h + y) * line + x;
                                 w < width;
                                 ++w)
                            {
                                float depth = (data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f) / 1.275f - 100f;
                                if (depth > 0.0)
                                {
                                    data[s] = (byte)((savB + depth * highB) * opacity + data[s] * ia);
                                    data[s + 1] = (byte)((savG + depth * highG) * opacity + data[s + 1] * ia);
                                    data[s + 2] = (byte)((savR + depth * highR) * opacity + data[s + 2]*ia);
                                }
                                else
                                {
                                    depth *= -1f;
                                    data[s] = (byte)((savB + depth * lowB) * opacity + data[s] * ia);
                                    data[s + 1] = (byte)((savG + depth * lowG) * opacity + data[s + 1] * ia);
                                    data[s + 2] = (byte)((savR + depth * lowR) * opacity + data[s + 2] * ia);
                                }
                                ++s;
                                s += 2;
                                ++s;
                            }
                        }
                    }
                }
            }
            else
            {
                // For duotone the low colour is the base and each step is the high-minus-low
                // difference over 255, so a sum of 0 yields low and 255 yields about high; savB is
                // a float, so the division is floating-point, e.g. low G 0 and high G 255 give
                // difG 1 and a sum of 128 maps to 128.
                float savB = low.B,
                      savG = low.G,
                      savR = low.R,
                      difB = (high.B - savB) / 255,
                      difG = (high.G - savG) / 255,
                      difR = (high.R - savR) / 255;
                if (opacity == 1f)
                {
                    if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
                    {
                        int fromY = 0;
                        int toY = height;
                        // Rows are split across threads exactly as in the tritone branch, with no
                        // shared writes between rows.
                        NiVE2.Utils.Threading.Parallel.For(fromY, toY, h =>
                                {
                                    int s = (h + y) * line + x;
                                    for (int w = 0; w < width; ++w)
                                    {
                                        // Here depth is the raw weighted sum in 0..255, with no
                                        // rescaling or recentring.
                                        float depth = data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f;
                                        data[s] = (byte)(savB + depth * difB);
                                        data[s + 1] = (byte)(savG + depth * difG);
                                        data[s + 2] = (byte)(savR + depth * difR);
                                        ++s;
                                        s += 2;
                                        ++s;
                                    }
                                });
                    }
                    else
                    {
                        // Serial path with the same per-pixel body as the parallel duotone loop.
                        for (int h = 0; h < height; ++h)
                        {
                            for (int w = 0, s = (h + y) * line + x;
                                 w < width;
                                 ++w)
                            {
                                float depth = data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f;
                                data[s] = (byte)(savB + depth * difB);
                                data[s + 1] = (byte)(savG + depth * difG);
                                data[s + 2] = (byte)(savR + depth * difR);
                                ++s;
                                s += 2;
                                ++s;
                            }
                        }
                    }
                }
                else
                {
                    // Same blend as in the tritone branch: the mapped colour weighted by opacity
                    // plus the original channel weighted by ia.
                    float ia = 1f - opacity;
                    if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
                    {
                        int fromY = 0;
                        int toY = height;
                        NiVE2.Utils.Threading.Parallel.For(fromY, toY, h =>
                                {
                                    int s = (h + y) * line + x;
                                    for (int w = 0; w < width; ++w)
                                    {
                                        float depth = data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f;
                                        // Each channel's original byte is read within the same
                                        // expression before it is replaced, and depth was taken
                                        // before any write.
                                        data[s] = (byte)((savB + depth * difB) * opacity + data[s] * ia);
                                        data[s + 1] = (byte)((savG + depth * difG) * opacity + data[s + 1] * ia);
                                        data[s + 2] = (byte)((savR + depth * difR) * opacity + data[s + 2] * ia);
                                        ++s;
                                        s += 2;
                                        ++s;
                                    }
                                });
                    }
                    else
                    {
                        // Serial form of the blended duotone loop, used when multithreading is not
                        // available.
                        for (int h = 0; h < height; ++h)
                        {
                            for (int w = 0, s = (h + y) * line + x;
                                 w < width;
                                 ++w)
                            {
                                float depth = data[s] * 0.114478f + data[s + 1] * 0.586611f + data[s + 2] * 0.298912f;
                                data[s] = (byte)((savB + depth * difB) * opacity + data[s] * ia);
                                data[s + 1] = (byte)((savG + depth * difG) * opacity + data[s + 1] * ia);
                                data[s + 2] = (byte)((savR + depth * difR) * opacity + data[s + 2] * ia);
                                ++s;
                                s += 2;
                                ++s;
                            }
                        }
                    }
                }
            }
            // The bitmap passed in is returned, modified in place inside the interest rectangle.
            return image;
        }

        /// <summary>
        /// Video only, as IsAudioEffect reports false, so audio processing throws.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
