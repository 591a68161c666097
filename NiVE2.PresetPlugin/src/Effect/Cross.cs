/*
 * Adds star-like streaks to the bright areas of a video frame. ProcessingImage first builds a
 * working bitmap from the pixels whose luminance is above the threshold, or from the whole frame
 * when the threshold is zero. For the chosen shape it then blurs two, three or four copies of that
 * bitmap, each along a direction offset from the base angle, and tints and scales each one with
 * ChangeColor. Each copy is blended onto the input frame through BlendableGraphics, so the frame
 * is changed in place and returned. Initialize must run first, because the layer's resolution rate
 * scales the streak length, and all pixel work stays inside the ROI's interest rectangle.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class Cross : EffectBase
    {
        /// <summary>
        /// Set by Initialize and read by ProcessingImage for its ResolutionRate, so ProcessingImage
        /// needs Initialize to have run.
        /// </summary>
        private ILayer layer;

        public override string PluginName
        {
            get { return "クロス"; }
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
            get { return "イメージにクロスフィルタを掛けたような効果を適用します。"; }
        }

        public override string Category
        {
            get { return "スタイライズ"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        public override void Initialize(ILayer layer)
        {
            this.layer = layer;
        }

        /// <summary>
        /// The effect keeps no state beyond its properties, so nothing is saved and LoadInnerData
        /// has nothing to restore.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
            
        }

        /// <summary>
        /// These names must match the keys that ProcessingImage reads and the names in GetControl.
        /// The shape options are indexed 0, 1 and 2, matching the switch cases in ProcessingImage,
        /// and the blend index goes to BlendableGraphics unchanged.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("長さ", 10, 300, 0),
                new NumberProperty("強度", 100, 300, 0),
                new NumberProperty("閾値", 90, 100, 0),
                new SelectableProperty("形状", 0, new string[]{"クロス", "スノー", "サニー" }),
                new RadianProperty("角度", 0, 45),
                new ColorProperty("色", System.Drawing.Color.White),
                new SelectableProperty("ブレンド", 2, Util.BlendMode)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("長さ", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("強度", 1, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("閾値", 1, NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("形状"),
                new RadianPropertyEditControl("角度"),
                new ColorPropertyEditControl("色"),
                new SelectablePropertyEditControl("ブレンド")
            };
        }

        /// <summary>
        /// The ROI is returned unchanged, so blurring and drawing stay inside the requested
        /// interest rectangle rather than growing it by the streak length.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Streak length is scaled to the layer's working resolution, so 10 at a rate of 0.5
            // gives 5. Strength turns from a percentage into a factor (100 gives 1.0). The 0–100
            // threshold is mapped onto the 0–255 luminance range (90 gives 229.5).
            float length = ((NumberProperty)property["長さ"]).SingleValue * (float)layer.ResolutionRate;
            float pow = ((NumberProperty)property["強度"]).SingleValue * 0.01f;
            float threshold = ((NumberProperty)property["閾値"]).SingleValue * 2.55f;
            System.Drawing.Color color = ((ColorProperty)property["色"]).Color;
            NBitmap i = null;
            int xStart = roi.Interest.Left, xEnd = roi.Interest.Right, imageWidth = image.Width;

            // Strength is split across the streak layers that get blended: two for cross (0.5 each
            // at 100), three for snow and four for sunny. Any other index leaves the strength as
            // it is, and no streaks are drawn below.
            int shape = ((SelectableProperty)property["形状"]).Selected;
            switch (shape)
            {
                case 0:
                    //クロス
                    pow *= 0.5f;
                    break;
                case 1:
                    //スノー
                    pow *= 0.33333334f;
                    break;
                case 2:
                    //サニー
                    pow *= 0.25f;
                    break;
            }
            
            // With a positive threshold the working bitmap receives only the pixels whose weighted
            // luminance is above it, and other pixels are not written. With zero, the whole frame
            // is copied instead.
            if (threshold > 0)
            {
                Action<int> f;
                imageWidth = image.Width;
                CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                i = new NBitmap(image.Width, image.Height);
                CacheManager.Manager.AddWeakCache(i, i.DataSize);

                byte[] d = i.GetData(), s = image.GetData();

                if (Parallel.CanMultiThreading)
                {
                    int yStart = roi.Interest.Top, yEnd = roi.Interest.Bottom;
                    f = delegate(int y)
                    {
                        // Each row writes only its own byte range, so rows run in parallel without
                        // shared state. The index is the byte offset of pixel (x, y) at 4 bytes
                        // per pixel.
                        int x = xStart, index = (y * imageWidth + x) << 2;
                        while (x < xEnd)
                        {
                            // Bytes are read as B, G, R, A. The weights sum to about 1, so a white
                            // pixel scores about 255 and passes any threshold below 100.
                            if (s[index] * 0.114478f + s[index + 1] * 0.586611f + s[index + 2] * 0.298912f > threshold)
                            {
                                d[index] = s[index];
                                d[index + 1] = s[index + 1];
                                d[index + 2] = s[index + 2];
                                d[index + 3] = s[index + 3];
                            }
                            x++;
                            index += 4;
                        }
                    };
                    Parallel.For(yStart, yEnd, f);
                }
                else
                {
                    // Same masking as the parallel branch, done row by row on one thread.
                    for (int y = roi.Interest.Top, yEnd = roi.Interest.Bottom; y < yEnd; y++)
                    {
                        for (int x = xStart, index = (y * imageWidth + x) << 2; x < xEnd; x++)
                        {
                            if (s[index] * 0.114478f + s[index + 1] * 0.586611f + s[index + 2] * 0.298912f > threshold)
                            {
                                d[index] = s[index];
                                d[index + 1] = s[index + 1];
                                d[index + 2] = s[index + 2];
                                d[index + 3] = s[index + 3];
                            }
                            index += 4;
                        }
                    }
                }
            }
            else
            {
                CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                i = image.Copy();
                CacheManager.Manager.AddWeakCache(i, i.DataSize);
            }

            // Draws onto the input frame itself, clipped to the interest rectangle and using the
            // chosen blend mode. Every streak layer, and finally the working bitmap, is drawn
            // through it.
            BlendableGraphics temp = new BlendableGraphics(image);
            temp.BlendMethod = ((SelectableProperty)property["ブレンド"]).Selected;
            temp.Interpolation = false;
            temp.Clip = roi.Interest;

            // A zero length skips all streaks, so only the masked copy is drawn, without
            // ChangeColor.
            if (length > 0)
            {
                float r = (float)((RadianProperty)property["角度"]).Angle;
                switch (((SelectableProperty)property["形状"]).Selected)
                {
                    // Cross: one copy is blurred at the base angle and the working bitmap itself
                    // at angle plus 90, and both are tinted. The copy is drawn here and the
                    // working bitmap at the end.
                    case 0:
                        //クロス
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        NBitmap h = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(h, roi.Interest, length, r, true);
                        Blur.DirectionalBlur(i, roi.Interest, length, r + 90, true);
                        ChangeColor(h, roi, color, pow);
                        ChangeColor(i, roi, color, pow);
                        temp.DrawImage(h, System.Drawing.PointF.Empty);
                        h.Dispose();
                        break;
                    // Snow: copies at the angle and at angle plus 60 are drawn and disposed one at
                    // a time, and the working bitmap takes angle plus 120. At most two extra
                    // full-size bitmaps exist at once.
                    case 1:
                        //スノー
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        NBitmap j = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(j, roi.Interest, length, r, true);
                        ChangeColor(j, roi, color, pow);
                        temp.DrawImage(j, System.Drawing.PointF.Empty);
                        j.Dispose();
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        j = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(j, roi.Interest, length, r + 60, true);
                        ChangeColor(j, roi, color, pow);
                        temp.DrawImage(j, System.Drawing.PointF.Empty);
                        j.Dispose();
                        Blur.DirectionalBlur(i, roi.Interest, length, r + 120, true);
                        ChangeColor(i, roi, color, pow);
                        break;
                    // Sunny: three copies at offsets 0, 45 and 90, then the working bitmap at plus
                    // 135. Each copy is taken before the working bitmap is blurred, so every
                    // direction starts from the same masked image; blurring it earlier would smear
                    // later copies.
                    case 2:
                        //サニークロス
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        NBitmap k = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(k, roi.Interest, length, r, true);
                        ChangeColor(k, roi, color, pow);
                        temp.DrawImage(k, System.Drawing.PointF.Empty);
                        k.Dispose();
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        k = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(k, roi.Interest, length, r + 45, true);
                        ChangeColor(k, roi, color, pow);
                        temp.DrawImage(k, System.Drawing.PointF.Empty);
                        k.Dispose();
                        CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        k = i.Copy();
                        CacheManager.Manager.AddWeakCache(i, i.DataSize);
                        Blur.DirectionalBlur(k, roi.Interest, length, r + 90, true);
                        ChangeColor(k, roi, color, pow);
                        temp.DrawImage(k, System.Drawing.PointF.Empty);
                        k.Dispose();
                        Blur.DirectionalBlur(i, roi.Interest, length, r + 135, true);
                        ChangeColor(i, roi, color, pow);
                        break;
                }
            }

            // The working bitmap is drawn last. It holds either the final streak direction or,
            // with zero length or an unknown shape, the plain masked copy. It is then disposed and
            // the modified input is returned.
            temp.DrawImage(i, System.Drawing.PointF.Empty);
            i.Dispose();
            return image;
        }

        /// <summary>
        /// Video-only effect, so audio passes through unchanged.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            return audio;
        }

        public override void Dispose()
        {
            
        }

        /// <summary>
        /// Multiplies the B, G and R of each pixel in the interest rectangle by the matching color
        /// channel over 255 and by pow, leaving alpha as it is. Example: G of 200 with a color G of
        /// 128 and pow 0.5 gives 200 × 0.502 × 0.5 ≈ 50.2 before Util.RoundToEvenByte.
        /// </summary>
        private void ChangeColor(NBitmap image, Roi roi, System.Drawing.Color color, float pow)
        {
            // White at a factor of exactly 1 would multiply every channel by 1, so the pass is
            // skipped.
            if (color.Equals(System.Drawing.Color.White) && pow == 1.0f) return;

            int xStart = roi.Interest.Left, xEnd = roi.Interest.Right, yEnd = roi.Interest.Bottom, imageWidth = image.Width;
            byte[] data = image.GetData();
            float Bval = color.B / 255.0f, Gval = color.G / 255.0f, Rval = color.R / 255.0f;

            if (Parallel.CanMultiThreading)
            {
                int yStart = roi.Interest.Top;
                Action<int> f = delegate(int y)
                {
                    // Rows touch disjoint byte ranges, so the parallel loop needs no locking.
                    int x = xStart, index = (y * imageWidth + x) << 2;
                    while (x < xEnd)
                    {
                        data[index] = Util.RoundToEvenByte(data[index] * Bval * pow);
                        data[index + 1] = Util.RoundToEvenByte(data[index + 1] * Gval * pow);
                        data[index + 2] = Util.RoundToEvenByte(data[index + 2] * Rval * pow);

                        //第四成分は変化させない...

                        x++;
                        index += 4;
                    }
                };
                Parallel.For(yStart, yEnd, f);
            }
            else
            {
                for (int y = roi.Interest.Top; y < yEnd; y++)
                {
                    for (int x = xStart, index = (y * imageWidth + x) << 2; x < xEnd; x++)
                    {
                        data[index] = Util.RoundToEvenByte(data[index] * Bval * pow);
                        data[index + 1] = Util.RoundToEvenByte(data[index + 1] * Gval * pow);
                        data[index + 2] = Util.RoundToEvenByte(data[index + 2] * Rval * pow);

                        //第四成分は変化させない...

                        index += 4;
                    }
                }
            }
        }
    }
}
