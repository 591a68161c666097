/*
 * Makes a light-burst look by blurring the layer radially or rotationally around a centre point
 * and blending it with an unblurred copy. ProcessingImage copies the input first, runs RadialBlur
 * on the original, and can swap the two so that either one ends up on top. It tints the top
 * bitmap's colour bytes by the chosen colour and strength, then draws it over the other with the
 * selected blend mode, clipped to the area of interest. Both GetDefaultProperty and
 * ProcessingImage read the layer stored by Initialize, so that call must come first.
 */
using System;
using System.Drawing;

using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    public class LightBurst:EffectBase
    {
        /// <summary>
        /// Layer passed to Initialize; supplies the resolution rate and the image bounds for the
        /// default centre.
        /// </summary>
        ILayer l;

        #region IEffectPlugin メンバ

        public override string PluginName
        {
            get { return "LightBurst"; }
        }

        public override string Author
        {
            get { return "example_author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージを放射状、または回転状に発光させたような効果を適用します。"; }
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
            l = layer;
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
            // Bounds are divided by the resolution rate so the default centre is in
            // full-resolution units: 640×360 at rate 0.5 gives a centre of (640, 360).
            SizeF s = l.GetImageBounds(0).Size;
            s = new SizeF((float)(s.Width / l.ResolutionRate), (float)(s.Height / l.ResolutionRate));
            return new PropertyBase[]{
                new NumberProperty("範囲", 3.0, 100.0, 0.0),
                new NumberProperty("強度", 100.0, 300.0, 0.0),
                new VertexProperty("中心点", new PointF(s.Width * 0.5f, s.Height * 0.5f), float.MaxValue, float.MinValue),
                new SelectableProperty("種類", 0, new string[]{"放射", "回転"}),
                new ColorProperty("色", Color.White),
                new SelectableProperty("合成順", 0, new string[]{"前", "後ろ"}),
                new SelectableProperty("ブレンド", 2, Util.BlendMode),
                new BooleanProperty("補間", true),
                new BooleanProperty("高速モード", false),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new NumberPropertyEditControl("範囲", 1.0, NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("強度", 1.0, NumberPropertyEditControlType.Double),
                new VertexPropertyEditControl("中心点", 1.0, VertexPropertyEditControlType.PointFOrSizeF),
                new SelectablePropertyEditControl("種類"),
                new ColorPropertyEditControl("色"),
                new SelectablePropertyEditControl("合成順"),
                new SelectablePropertyEditControl("ブレンド"),
                new BooleanPropertyEditControl("補間"),
                new BooleanPropertyEditControl("高速モード"),
            };
        }

        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Memory for the untouched copy is reserved first; this copy is what gets blended back
            // onto the burst.
            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            NBitmap src = image.Copy();
            CacheManager.Manager.AddWeakCache(src, src.DataSize);
            PointF center = ((VertexProperty)property["中心点"]).PointFValue;
            // Strength is a percentage, so 150 gives a multiplier of 1.5.
            float p = ((NumberProperty)property["強度"]).SingleValue * 0.01f;
            Color c = (((ColorProperty)property["色"]).Color);
            float b = c.B / 255.0f;
            float g = c.G / 255.0f;
            float r = c.R / 255.0f;

            int x = roi.Interest.Left;
            // Despite its name, width holds the right edge of the area of interest, and the column
            // loops stop there.
            int width = roi.Interest.Right;
            int bottom = roi.Interest.Bottom;
            int imageWidth = image.Width;

            // The centre is stored at full resolution and is scaled to the current one before
            // blurring.
            image = RadialBlur.ProcessRadialBlur(image, roi,
                (float)(center.X * l.ResolutionRate), (float)(center.Y * l.ResolutionRate),
                ((NumberProperty)property["範囲"]).SingleValue, ((SelectableProperty)property["種類"]).Selected,
                ((BooleanProperty)property["高速モード"]).Boolean, ((BooleanProperty)property["補間"]).Boolean);

            // With "後ろ" selected the blurred bitmap becomes src, so it is tinted and drawn on top
            // of the original; by default the original copy is tinted and drawn on top of the
            // burst.
            if (((SelectableProperty)property["合成順"]).Selected == 1)
            {
                NBitmap tmp = image;
                image = src;
                src = tmp;
            }

            // White at 100% would multiply every byte by 1, so the tint pass is skipped in that
            // case.
            if (!(c.Equals(Color.White) && p == 1.0))
            {
                Action<int> action = null;
                // The tint writes straight into src's buffer, touching bytes 0 to 2 of each pixel
                // and leaving byte 3 (alpha) unchanged.
                byte[] imageBuf = src.GetData();
                if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
                {
                    int top = roi.Interest.Top;
                    int bottom2 = bottom;
                    if (action == null)
                    {
                        action = delegate(int y) {
                            int col = x;
                            // Byte offset of the row's first pixel in the area: y 10, imageWidth
                            // 100 and x 5 give (1000 + 5) × 4 = 4020.
                            int idx = ((y * imageWidth) + x) * 4;
                            while (col < width)
                            {
                                // Each channel becomes byte × colour × strength, e.g. 200 × 0.5 ×
                                // 1.0 = 100, rounded by RoundToEvenByte.
                                imageBuf[idx] = Util.RoundToEvenByte(imageBuf[idx] * b * p);
                                imageBuf[idx + 1] = Util.RoundToEvenByte(imageBuf[idx + 1] * g * p);
                                imageBuf[idx + 2] = Util.RoundToEvenByte(imageBuf[idx + 2] * r * p);
                                col++;
                                idx += 4;
                            }
                        };
                    }
                    // Spreads the same per-row work as the serial loop below over the rows from
                    // top to bottom2.
                    NiVE2.Utils.Threading.Parallel.For(top, bottom2, action);
                }
                else
                {
                    for (int row = roi.Interest.Top; row < bottom; row++)
                    {
                        int col = x;
                        int idx = ((row * imageWidth) + x) * 4;
                        while (col < width)
                        {
                            imageBuf[idx] = Util.RoundToEvenByte(imageBuf[idx] * b * p);
                            imageBuf[idx + 1] = Util.RoundToEvenByte(imageBuf[idx + 1] * g * p);
                            imageBuf[idx + 2] = Util.RoundToEvenByte(imageBuf[idx + 2] * r * p);
                            col++;
                            idx += 4;
                        }
                    }
                }
            }
            // Interpolation is off because src is drawn at the origin with no scaling, and the
            // clip keeps the blend inside the area of interest.
            BlendableGraphics graphics = new BlendableGraphics(image) {
                BlendMethod = ((SelectableProperty) property["ブレンド"]).Selected,
                Interpolation = false,
                Clip = roi.Interest
            };
            graphics.DrawImage(src, new PointF());
            // After the swap, src may hold either the copy or the blurred result; image is
            // returned, whichever bitmap that is.
            src.Dispose();
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // IsAudioEffect is false, so this path is not meant to be called.
            throw new NotImplementedException();
        }

        public override void Dispose()
        {
        }

        #endregion
    }
}
