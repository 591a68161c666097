/*
 * Makes pixels transparent when their luminance falls in a window around a threshold, working on
 * the byte array from GetData within the region of interest. The window is centred on the
 * threshold and spans the tolerance as a percent of 255. Matching pixels get alpha 0 and keep
 * their colour bytes.
 */
using System;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using System.Drawing.Imaging;
using NiVE2.Utils;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class LuminousKey : EffectBase
    {
        public override string PluginName { get { return "ルミナンスキー"; } }
        public override string Author { get { return "Taro Example"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "指定した明るさと同じ明るさの部分を透明にします。"; } }
        public override string Category { get { return "キーイング"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }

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
                new NumberProperty("閾値", 0, 255, 0), 
                new NumberProperty("許容範囲", 0, 100, 0),
            };
        }
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { 
                new NumberPropertyEditControl("閾値",1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("許容範囲",1,NumberPropertyEditControlType.Double)
            };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Half the window in byte units is the tolerance percent × 2.55 / 2. Threshold 128
            // with tolerance 20 gives a lower bound of 102.5 and a width of 51, so luminance from
            // 102.5 to 153.5 is keyed. The lower bound is clamped at 0 without shrinking the
            // width, so threshold 10 with tolerance 20 keys 0 to 51. With tolerance 0, the window
            // is ±0.00001 around the threshold.
            float range = ((NumberProperty)property["許容範囲"]).SingleValue * 1.275f;
            float threshold = Math.Max(((NumberProperty)property["閾値"]).SingleValue - range,0);
            range = ((NumberProperty)property["許容範囲"]).SingleValue * 2.55f + 0.00001f;
            // Pixels take 4 bytes, so the ROI's x and the image width are shifted left by 2 to get
            // byte offsets. Each row is taken to be exactly Width × 4 bytes.
            int x = roi.InterestX << 2;
            int y = roi.InterestY;
            int width = roi.InterestWidth;
            int height = roi.InterestHeight;
            int line = image.Width << 2;
            byte[] data = image.GetData();
            if (Parallel.CanMultiThreading)
            {
                // Each row writes only its own bytes, so rows can run on separate threads.
                Parallel.For(0, height, delegate(int h)
                {
                    int w = 0;
                    int i = (h + y) * line + x;
                    while (w < width)
                    {
                        // Luminance weights bytes 0, 1 and 2 as blue, green and red. The window's
                        // lower bound is subtracted so the test below compares against 0 and the
                        // window width.
                        float b = data[i] * 0.11448f + data[i + 1] * 0.58661f + data[i + 2] * 0.29891f - threshold;
                        if (b >= -0.00001f && b <= range)
                        {
                            // Only the fourth byte, alpha, is cleared.
                            data[i + 3] = 0;
                        }
                        w++;
                        i += 4;
                    }
                });
            }
            else
            {
                for (int h = 0; h < height; h++)
                {
                    for (int w = 0, i = (h + y) * line + x; w < width; w++, i += 4)
                    {
                        float b = data[i] * 0.11448f + data[i + 1] * 0.58661f + data[i + 2] * 0.29891f - threshold;
                        if (b >= -0.00001f && b <= range)
                        {
                            data[i + 3] = 0;
                        }
                    }
                }
            }
            return image;
        }
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }
        public override void Dispose()
        {

        }
    }
}
