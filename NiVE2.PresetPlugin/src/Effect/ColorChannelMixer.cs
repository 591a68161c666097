/*
 * Implements a video colour channel mixer in which each output channel of a pixel becomes a
 * weighted sum of that pixel's red, green, blue and alpha values plus a constant.
 * GetDefaultProperty declares twenty numeric settings and GetControl groups their editors by
 * output channel. ProcessingImage reads each setting by the same name at the frame's time, turns
 * it into a factor and rewrites the pixels inside the region of interest in place. CheckRoi leaves
 * the region unchanged, and audio passes through untouched.
 */
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    public class ColorChannelMixer : EffectBase
    {
        public override string PluginName{get{return "チャンネルミキサー";}}
        public override string Author{get{return "taro";}}
        public override string InfoLink{get{return "";}}
        public override string Description{get{return "イメージの各チャンネルを合成します。";}}
        public override string Category{get{return "色調補正";}}

        /// <summary>
        /// Marks the effect as video-only, so the work happens in ProcessingImage while
        /// ProcessingAudio just hands samples back.
        /// </summary>
        public override bool IsAudioEffect{get{return false;}}
        public override bool IsVideoEffect{get{return true;}}

        public override void Initialize(ILayer layer)
        {
            
        }

        /// <summary>
        /// Every setting lives in the properties, so there is no extra state to save, and
        /// LoadInnerData ignores what it gets.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
            
        }

        /// <summary>
        /// Five settings per output channel: the weights of the red, green, blue and alpha inputs,
        /// then a constant. The first part of each name is the output channel and the second is the
        /// input. Only the same-channel weights default to 100, so a fresh instance maps every
        /// pixel to itself.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("赤-赤", 100, 200, -200),
                new NumberProperty("赤-緑", 0, 200, -200),
                new NumberProperty("赤-青", 0, 200, -200),
                new NumberProperty("赤-アルファ", 0, 200, -200),
                new NumberProperty("赤-定数", 0, 200, -200),
                new NumberProperty("緑-赤", 0, 200, -200),
                new NumberProperty("緑-緑", 100, 200, -200),
                new NumberProperty("緑-青", 0, 200, -200),
                new NumberProperty("緑-アルファ", 0, 200, -200),
                new NumberProperty("緑-定数", 0, 200, -200),
                new NumberProperty("青-赤", 0, 200, -200),
                new NumberProperty("青-緑", 0, 200, -200),
                new NumberProperty("青-青", 100, 200, -200),
                new NumberProperty("青-アルファ", 0, 200, -200),
                new NumberProperty("青-定数", 0, 200, -200),
                new NumberProperty("アルファ-赤", 0, 200, -200),
                new NumberProperty("アルファ-緑", 0, 200, -200),
                new NumberProperty("アルファ-青", 0, 200, -200),
                new NumberProperty("アルファ-アルファ", 100, 200, -200),
                new NumberProperty("アルファ-定数", 0, 200, -200),
            };
        }

        /// <summary>
        /// These strings must match the property names above and the lookups in ProcessingImage, so
        /// a rename has to be made in all three places. Each begin/end pair nests one output
        /// channel's five editors.
        /// </summary>
        public override NiVE2.Plugin.Interface.PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new PropertyNestBeginControl("赤"),
                new NumberPropertyEditControl("赤-赤"),
                new NumberPropertyEditControl("赤-緑"),
                new NumberPropertyEditControl("赤-青"),
                new NumberPropertyEditControl("赤-アルファ"),
                new NumberPropertyEditControl("赤-定数"),
                new PropertyNestEndControl(),
                new PropertyNestBeginControl("緑"),
                new NumberPropertyEditControl("緑-赤"),
                new NumberPropertyEditControl("緑-緑"),
                new NumberPropertyEditControl("緑-青"),
                new NumberPropertyEditControl("緑-アルファ"),
                new NumberPropertyEditControl("緑-定数"),
                new PropertyNestEndControl(),
                new PropertyNestBeginControl("青"),
                new NumberPropertyEditControl("青-赤"),
                new NumberPropertyEditControl("青-緑"),
                new NumberPropertyEditControl("青-青"),
                new NumberPropertyEditControl("青-アルファ"),
                new NumberPropertyEditControl("青-定数"),
                new PropertyNestEndControl(),
                new PropertyNestBeginControl("アルファ"),
                new NumberPropertyEditControl("アルファ-赤"),
                new NumberPropertyEditControl("アルファ-緑"),
                new NumberPropertyEditControl("アルファ-青"),
                new NumberPropertyEditControl("アルファ-アルファ"),
                new NumberPropertyEditControl("アルファ-定数"),
                new PropertyNestEndControl(),
            };
        }

        /// <summary>
        /// Each output pixel depends only on the same input pixel, so no neighbouring pixels are
        /// needed and the region is returned unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Only pixels inside the interest rectangle are changed. The loops treat Right and
            // Bottom as exclusive bounds.
            var rect = roi.Interest;
            {
                int left = rect.Left;
                int top = rect.Top;
                int right = roi.Interest.Right;
                int bottom = roi.Interest.Bottom;
                // The offset formula below assumes rows are packed width * 4 bytes apart with no
                // padding.
                int width = image.Width;
                var data = image.GetData();

                // Weights are percentages, so a setting of 100 gives a factor of 1.0 and -50 gives
                // -0.5. All values are read once per frame, outside the pixel loops.
                float rfr = ((NumberProperty)property["赤-赤"]).SingleValue * 0.01f;
                float rfg = ((NumberProperty)property["赤-緑"]).SingleValue * 0.01f;
                float rfb = ((NumberProperty)property["赤-青"]).SingleValue * 0.01f;
                float rfa = ((NumberProperty)property["赤-アルファ"]).SingleValue * 0.01f;
                // Constants are scaled by 2.55, so a setting of 100 adds 255, the full byte range,
                // and 10 adds 25.5.
                float rfc = ((NumberProperty)property["赤-定数"]).SingleValue * 2.55f;
                float gfr = ((NumberProperty)property["緑-赤"]).SingleValue * 0.01f;
                float gfg = ((NumberProperty)property["緑-緑"]).SingleValue * 0.01f;
                float gfb = ((NumberProperty)property["緑-青"]).SingleValue * 0.01f;
                float gfa = ((NumberProperty)property["緑-アルファ"]).SingleValue * 0.01f;
                float gfc = ((NumberProperty)property["緑-定数"]).SingleValue * 2.55f;
                float bfr = ((NumberProperty)property["青-赤"]).SingleValue * 0.01f;
                float bfg = ((NumberProperty)property["青-緑"]).SingleValue * 0.01f;
                float bfb = ((NumberProperty)property["青-青"]).SingleValue * 0.01f;
                float bfa = ((NumberProperty)property["青-アルファ"]).SingleValue * 0.01f;
                float bfc = ((NumberProperty)property["青-定数"]).SingleValue * 2.55f;
                float afr = ((NumberProperty)property["アルファ-赤"]).SingleValue * 0.01f;
                float afg = ((NumberProperty)property["アルファ-緑"]).SingleValue * 0.01f;
                float afb = ((NumberProperty)property["アルファ-青"]).SingleValue * 0.01f;
                float afa = ((NumberProperty)property["アルファ-アルファ"]).SingleValue * 0.01f;
                float afc = ((NumberProperty)property["アルファ-定数"]).SingleValue * 2.55f;

                // Both branches compute the same thing. The parallel one splits the work by row,
                // and each row writes only its own bytes.
                if(Parallel.CanMultiThreading)
                {
                    //エフェクト作る時はForでやること。
                    Parallel.For(top, bottom, delegate(int y)
                    {
                        for (int x = left; x < right; ++x)
                        {
                            // Four bytes per pixel. For example, with width 100, x = 3 and y = 2,
                            // the offset is (200 + 3) * 4 = 812.
                            int pos = (y * width + x) * 4;
                            
                            // All four inputs are copied out before any write. Otherwise later
                            // channels would be computed from already mixed values.
                            byte b = data[pos + 0];
                            byte g = data[pos + 1];
                            byte r = data[pos + 2];
                            byte a = data[pos + 3];
                            
                            // Offset 0 uses the blue-output weights, 1 green, 2 red and 3 alpha.
                            // For example, with r = 200, the red constant at 10 and defaults
                            // elsewhere, the red sum at offset 2 is 200 + 25.5 = 225.5 before
                            // Util.RoundToEvenByte turns it back into a byte.
                            data[pos + 0] = Util.RoundToEvenByte(b * bfb + g * bfg + r * bfr + a * bfa + bfc);
                            data[pos + 1] = Util.RoundToEvenByte(b * gfb + g * gfg + r * gfr + a * gfa + gfc);
                            data[pos + 2] = Util.RoundToEvenByte(b * rfb + g * rfg + r * rfr + a * rfa + rfc);
                            data[pos + 3] = Util.RoundToEvenByte(b * afb + g * afg + r * afr + a * afa + afc);
                        }
                    });
                }else
                {
                    // Single-threaded path, used when Parallel.CanMultiThreading is false. It does
                    // the same per-pixel arithmetic as the parallel branch.
                    for (int y = top; y < bottom; ++y)
                    {
                        for (int x = left; x < right; ++x)
                        {
                            int pos = (y * width + x) * 4;
                            
                            byte b = data[pos + 0];
                            byte g = data[pos + 1];
                            byte r = data[pos + 2];
                            byte a = data[pos + 3];
                            
                            data[pos + 0] = Util.RoundToEvenByte(b * bfb + g * bfg + r * bfr + a * bfa + bfc);
                            data[pos + 1] = Util.RoundToEvenByte(b * gfb + g * gfg + r * gfr + a * gfa + gfc);
                            data[pos + 2] = Util.RoundToEvenByte(b * rfb + g * rfg + r * rfr + a * rfa + rfc);
                            data[pos + 3] = Util.RoundToEvenByte(b * afb + g * afg + r * afr + a * afa + afc);
                        }
                    }
                }
            
            }
            // The input bitmap has been changed in place and is returned as the result.
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // Audio is never changed.
            return audio;
        }

        public override void Dispose()
        {
            
        }
    }
}
