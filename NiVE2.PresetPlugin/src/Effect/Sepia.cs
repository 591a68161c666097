/*
 * Video-only effect that recolours the region of interest of a four-byte-per-pixel bitmap,
 * optionally mixed with the original by an opacity. ProcessingImage turns the opacity into a
 * fixed-point weight o on a scale of 2^24 and takes one of two paths. At full opacity, weighted
 * sums of each pixel's first three bytes replace those bytes. Between zero and full opacity, the
 * sums are blended with the old bytes. Each path runs its rows either through Parallel.For or a
 * plain loop with identical per-pixel arithmetic, and each row writes only its own bytes.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using System.Drawing.Imaging;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    public class Sepia : EffectBase
    {

        public override string PluginName
        {
            get { return "セピア"; }
        }

        public override string Author
        {
            get { return "Taro"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージをセピア調に変換します。"; }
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
        /// The layer is not kept; nothing in this effect depends on it.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {

        }

        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[] {
                new NumberProperty("不透明度", 100, 100, 0)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("不透明度",1,NumberPropertyEditControlType.Double),
            };
        }

        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // inX and inY are the width and height of the region of interest; only pixels inside
            // it are changed.
            var inX = roi.InterestWidth;
            var inY = roi.InterestHeight;
            // Row stride in bytes, taken as Width × 4, e.g. 7680 for a 1920-wide image.
            var line = image.Width << 2;
            // Opacity becomes a fraction of 0x0100_0000 (2^24): 100 gives exactly 0x0100_0000 and
            // 50 gives 8388608. A value of 0 gives 0, so neither branch runs and the image is
            // returned unchanged.
            var o = (uint)(((NumberProperty)property["不透明度"]).SingleValue * 0.01 * 0x0100_0000);
            var data = image.GetData();
            // At full opacity there is nothing to mix, so the weighted sums are stored directly.
            if (o == 0x0100_0000)
            {
                if (Parallel.CanMultiThreading)
                {
                    Parallel.For(0, inY, delegate(int y)
                    {
                        // ind is the byte offset of the row's first pixel inside the region, e.g.
                        // InterestX 10, InterestY 5 and row 0 of a 1920-wide image give 5 × 7680 +
                        // 40 = 38440.
                        int ind = (y + roi.InterestY) * line + (roi.InterestX << 2), x = 0;
                        while (x < inX)
                        {
                            // Each output is a weighted sum of the first three bytes with
                            // coefficients scaled by 2^24, shifted down 24 bits. The first
                            // coefficient set sums to 16777214, so three bytes of 255 still stay
                            // below 2^32 and yield at most 254; the other two sets sum lower.
                            var bEx = (byte)(((uint)data[ind] * 5016387U + (uint)data[ind + 1] * 9848225U + (uint)data[ind + 2] * 1912602U) >> 24);
                            var gEx = (byte)(((uint)data[ind] * 4314093U + (uint)data[ind + 1] * 8469474U + (uint)data[ind + 2] * 1644838U) >> 24);
                            var rEx = (byte)(((uint)data[ind] * 3511471U + (uint)data[ind + 1] * 6893758U + (uint)data[ind + 2] * 1338821U) >> 24);
                            // The first set's sum goes into the third byte and the third set's sum
                            // into the first byte; the fourth byte of every pixel is left as it
                            // was.
                            data[ind] = rEx;
                            data[ind + 1] = gEx;
                            data[ind + 2] = bEx;
                            x++;
                            ind += 4;
                        }
                    });
                }
                else
                {
                    for (var y = 0; y < inY; y++)
                    {
                        var x = 0;
                        int ind = (y + roi.InterestY) * line + (roi.InterestX << 2);
                        while (x < inX)
                        {
                            var bEx = (byte)(((uint)data[ind] * 5016387U + (uint)data[ind + 1] * 9848225U + (uint)data[ind + 2] * 1912602U) >> 24);
                            var gEx = (byte)(((uint)data[ind] * 4314093U + (uint)data[ind + 1] * 8469474U + (uint)data[ind + 2] * 1644838U) >> 24);
                            var rEx = (byte)(((uint)data[ind] * 3511471U + (uint)data[ind + 1] * 6893758U + (uint)data[ind + 2] * 1338821U) >> 24);
                            data[ind] = rEx;
                            data[ind + 1] = gEx;
                            data[ind + 2] = bEx;
                            x++;
                            ind += 4;
                        }
                    }
                }
            }
            else if (o > 0)
            {
                {
                    // Weight of the original bytes, so x + o is always 2^24, e.g. opacity 50 gives
                    // x = o = 8388608.
                    var x = 0x0100_0000u - o;
                    if (Parallel.CanMultiThreading)
                    {
                        Parallel.For(0, inY, delegate(int y)
                        {
                            int ind = (y + roi.InterestY) * line + (roi.InterestX << 2), x2 = 0;
                            while (x2 < inX)
                            {
                                // The sums stay uint because they are multiplied by o next; 254 ×
                                // o stays below 2^32 since o is below 2^24 in this branch.
                                var bEx = ((uint)data[ind] * 5016387U + (uint)data[ind + 1] * 9848225U + (uint)data[ind + 2] * 1912602U) >> 24;
                                var gEx = ((uint)data[ind] * 4314093U + (uint)data[ind + 1] * 8469474U + (uint)data[ind + 2] * 1644838U) >> 24;
                                var rEx = ((uint)data[ind] * 3511471U + (uint)data[ind + 1] * 6893758U + (uint)data[ind + 2] * 1338821U) >> 24;
                                bEx *= o;
                                gEx *= o;
                                rEx *= o;
                                // Blend is (old × x + new × o) >> 24: with opacity 50, an old byte
                                // of 200 and a new value of 100 give (200 + 100) × 8388608 >> 24 =
                                // 150. As in the full-opacity path, the third set's result lands
                                // in the first byte and the first set's in the third.
                                data[ind] = (byte)((uint)(data[ind] * x + rEx) >> 24);
                                data[ind + 1] = (byte)((uint)(data[ind + 1] * x + gEx) >> 24);
                                data[ind + 2] = (byte)((uint)(data[ind + 2] * x + bEx) >> 24);
                                x2++;
                                ind += 4;
                            }
                        });
                    }
                    else
                    {
                        // Single-threaded form of the same blend, used when
                        // Parallel.CanMultiThreading is false.
                        for (var y = 0; y < inY; y++)
                        {
                            var x2 = 0;
                            int ind = (y + roi.InterestY) * line + (roi.InterestX << 2);
                            while (x2 < inX)
                            {
                                var bEx = ((uint)data[ind] * 5016387U + (uint)data[ind + 1] * 9848225U + (uint)data[ind + 2] * 1912602U) >> 24;
                                var gEx = ((uint)data[ind] * 4314093U + (uint)data[ind + 1] * 8469474U + (uint)data[ind + 2] * 1644838U) >> 24;
                                var rEx = ((uint)data[ind] * 3511471U + (uint)data[ind + 1] * 6893758U + (uint)data[ind + 2] * 1338821U) >> 24;
                                bEx *= o;
                                gEx *= o;
                                rEx *= o;
                                data[ind] = (byte)((uint)(data[ind] * x + rEx) >> 24);
                                data[ind + 1] = (byte)((uint)(data[ind + 1] * x + gEx) >> 24);
                                data[ind + 2] = (byte)((uint)(data[ind + 2] * x + bEx) >> 24);
                                x2++;
                                ind += 4;
                            }
                        }
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// Audio is never routed here because IsAudioEffect is false; a call throws
        /// NotSupportedException.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
