/*
 * Turns the region of interest of a 4-byte-per-pixel image toward gray, in place, mixing by an
 * opacity percentage held in 24-bit fixed point. CheckRoi hands the region back unchanged.
 * ProcessingImage looks the opacity up by the same name that GetDefaultProperty and GetControl
 * use. At full opacity the first three bytes of each pixel are replaced by their weighted gray,
 * between zero and full they are mixed with it, and at zero nothing changes. Rows are split across
 * threads when the threading helper allows it, and run in a plain loop otherwise.
 */
namespace NiVE2.PresetPlugin.Effect
{
    using System;
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Controls;
    using NiVE2.Plugin.Property;
    using NiVE2.Utils.Threading;

    public class Monochrome : EffectBase
    {
        public override string PluginName
        {
            get { return "モノクロ"; }
        }

        public override string Author
        {
            get { return "Kazu"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージをグレースケールに変換します。"; }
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
        /// The effect keeps no state between calls, so there is nothing to set up.
        /// </summary>
        public override void Initialize(ILayer layer)
        {
        }

        /// <summary>
        /// There is no per-instance data to save, so null is returned and LoadInnerData ignores
        /// what it is given.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// The single opacity property; its name must match the control in GetControl and the key
        /// read in ProcessingImage.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{
                new NumberProperty("不透明度", 100.0, 100.0, 0.0) 
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new NumberPropertyEditControl("不透明度", 1d, NumberPropertyEditControlType.Double)
            };
        }

        /// <summary>
        /// ProcessingImage reads and writes only pixels inside the region, so the region comes back
        /// as given.
        /// </summary>
        public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NiVE2.Drawing.NBitmap ProcessingImage(NiVE2.Drawing.NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
        {
            // Byte offset of the region's left edge: each pixel takes 4 bytes, so shifting left by
            // 2 multiplies by 4.
            int x = roi.InterestX << 2;
            int y = (int)roi.InterestY;
            int width = (int)roi.InterestWidth;
            int height = (int)roi.InterestHeight;
            // Row stride in bytes, also 4 bytes per pixel, so rows are taken to be packed with no
            // padding.
            int line = image.Width << 2;
            // Opacity as a fraction scaled by 2^24 (0x1000000): 100 gives exactly 0x1000000, 50
            // gives 0x800000 and 0 gives 0.
            uint amount = (uint)(((NumberProperty)property["不透明度"]).SingleValue * 0.01 * 0x1000000);
            byte[] image_data = image.GetData();
            // Full opacity skips mixing and writes the gray value straight in. Zero matches
            // neither branch and leaves the image untouched.
            if (amount == 0x1000000)
            {
                // Each row writes only its own bytes, so rows can be split across threads with no
                // locking.
                if (Parallel.CanMultiThreading)
                {
                    Parallel.For(0, height,
                        h =>
                        {
                            int w = 0;
                            // Start of the region in row h: the row is offset by the region's top
                            // edge and the column by its left byte offset.
                            int i = (h + y) * line + x;

                            while (w < width)
                            {
                                // Weighted gray of the first three bytes. The three fixed-point
                                // weights add up to about 2^24, so shifting right by 24 brings the
                                // sum back into the byte range.
                                byte value = (byte)((image_data[i] * 1920622 + image_data[i + 1] * 9841699 + image_data[i + 2] * 5014911) >> 24);
                                // The same gray goes into the first three bytes; the fourth byte
                                // of each pixel is never touched.
                                image_data[i] = value;
                                image_data[i + 1] = value;
                                image_data[i + 2] = value;
                                w++;
                                // Steps to the next 4-byte pixel.
                                i += 4;
                            }
                        });
                }
                else
                {
                    // Does the same per-row work as the parallel branch, on the calling thread.
                    for (int h = 0; h < height; h++)
                    {
                        int w = 0;
                        int i = (h + y) * line + x;

                        while (w < width)
                        {
                            byte value = (byte)((image_data[i] * 1920622 + image_data[i + 1] * 9841699 + image_data[i + 2] * 5014911) >> 24);
                            image_data[i] = value;
                            image_data[i + 1] = value;
                            image_data[i + 2] = value;
                            w++;
                            i += 4;
                        }
                    }
                }
            }
            else if (amount > 0)
            {
                // Weight left for the original value, so the two weights always add up to 2^24.
                uint inverse_amount = (uint)(0x1000000 - amount);
                if (Parallel.CanMultiThreading)
                {
                    Parallel.For(0, height,
                        h =>
                        {
                            int w = 0;
                            int i = (h + y) * line + x;

                            while (w < width)
                            {
                                // Gray value already multiplied by amount. Unsigned arithmetic
                                // keeps the sums below 2^32, since 255 times 2^24 still fits.
                                uint value = ((image_data[i] * 1920622u + image_data[i + 1] * 9841699u + image_data[i + 2] * 5014911u) >> 24) * amount;
                                // Mix = (original * inverse + gray * amount) >> 24. At 50 %
                                // opacity both weights are 0x800000, so an original of 200 with a
                                // gray of 100 gives (200 + 100) * 0x800000 >> 24 = 150.
                                image_data[i] = (byte)((image_data[i] * inverse_amount + value) >> 24);
                                image_data[i + 1] = (byte)((image_data[i + 1] * inverse_amount + value) >> 24);
                                image_data[i + 2] = (byte)((image_data[i + 2] * inverse_amount + value) >> 24);
                                w++;
                                i += 4;
                            }
                        });
                }
                else
                {
                    // Sequential version of the mixing loop above.
                    for (int h = 0; h < height; h++)
                    {
                        int w = 0;
                        int i = (h + y) * line + x;

                        while (w < width)
                        {
                            uint value = ((image_data[i] * 1920622u + image_data[i + 1] * 9841699u + image_data[i + 2] * 5014911u) >> 24) * amount;
                            image_data[i] = (byte)((image_data[i] * inverse_amount + value) >> 24);
                            image_data[i + 1] = (byte)((image_data[i + 1] * inverse_amount + value) >> 24);
                            image_data[i + 2] = (byte)((image_data[i + 2] * inverse_amount + value) >> 24);
                            w++;
                            i += 4;
                        }
                    }
                }
            }
            // The input bitmap has been changed in place and is returned itself.
            return image;
        }

        /// <summary>
        /// Video-only effect: the audio is passed back unchanged.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            return audio;
        }

        public override void Dispose()
        {
        }
    }
}
