/*
 * Renders a drop shadow for a video layer: the layer's alpha is scaled by the opacity setting,
 * filled with the shadow colour, optionally blurred, and drawn at an offset along the chosen
 * direction, either beneath the original or alone. CheckRoi widens the interest rectangle by that
 * offset plus the blur margin so there is room for the shadow. ProcessingImage renders it. Both
 * read the layer's ResolutionRate, so Initialize must run before either. When a shadow is drawn
 * the input bitmap is disposed and a new bitmap is returned; otherwise the input comes back
 * unchanged.
 */
using System;

using System.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class DropShadow : EffectBase
    {
        /// <summary>
        /// Layer stored by Initialize; its ResolutionRate converts distance and softness from
        /// property units to pixels at the current render resolution.
        /// </summary>
        ILayer l;

        public override string PluginName
        {
            get
            {
                return "ドロップシャドウ";
            }
        }

        public override string Author
        {
            get
            {
                return "Taro Example";
            }
        }

        public override string InfoLink
        {
            get
            {
                return "";
            }
        }

        public override string Description
        {
            get
            {
                return "イメージに影を落としたような効果を与えます。";
            }
        }

        public override string Category
        {
            get
            {
                return "スタイライズ";
            }
        }

        public override bool IsAudioEffect
        {
            get
            {
                return false;
            }
        }

        public override bool IsVideoEffect
        {
            get
            {
                return true;
            }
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
            return new PropertyBase[]
            {
                new ColorProperty("シャドウのカラー", Color.Black),
                new NumberProperty("不透明度", 50, 100 ,0),
                new RadianProperty("方向", 0 ,135),
                new NumberProperty("距離",5,4000,0),
                new NumberProperty("柔らかさ",0,100,0),
                new BooleanProperty("高速モード", false),
                new BooleanProperty("シャドウのみ", false),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new ColorPropertyEditControl("シャドウのカラー"),
                new NumberPropertyEditControl("不透明度",1,NumberPropertyEditControlType.Double),
                new RadianPropertyEditControl("方向"),
                new NumberPropertyEditControl("距離",1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("柔らかさ",1,NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("高速モード"),
                new BooleanPropertyEditControl("シャドウのみ")
            };
        }

        /// <summary>
        /// Grows the interest rectangle to hold the shadow. The offset vector has length
        /// distance·rate plus the blur margin and points along the angle; a negative component
        /// moves the origin left or up, and the margin is added on every side. Example at rate 1
        /// with direction 135, distance 5 and softness 0: the angle becomes 45°, so x = y ≈ 3.54;
        /// both are positive, so the origin stays put and width and height each grow by ceil(3.54)
        /// = 4.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            // The direction is converted to radians after subtracting 90, so a direction of 0
            // gives cos 0 and sin −1, which points straight up when y grows downward.
            // ProcessingImage uses the same conversion, so the widened area and the drawn offset
            // agree.
            double rad = 0.017453292519943295 * (((RadianProperty)property["方向"]).Angle - 90);
            // Blur margin in whole pixels: softness times the resolution rate, rounded up. It pads
            // the offset and all four sides.
            int met = Util.Ceiling(Util.Ceiling(((NumberProperty)property["柔らかさ"]).DoubleValue * l.ResolutionRate));
            float x = (float)((((NumberProperty)property["距離"]).DoubleValue * l.ResolutionRate + met) * Math.Cos(rad));
            float y = (float)((((NumberProperty)property["距離"]).DoubleValue * l.ResolutionRate + met) * Math.Sin(rad));
            // Only negative components shift the origin, and Floor rounds them away from zero; for
            // example, x = −3.2 moves InterestX by −4.
            if (x < 0) roi.InterestX += Util.Floor(x);
            if (y < 0) roi.InterestY += Util.Floor(y);
            roi.InterestX -= met;
            roi.InterestY -= met;
            roi.InterestWidth += Util.Ceiling(Util.Abs(x)) + met + met;
            roi.InterestHeight += Util.Ceiling(Util.Abs(y)) + met + met;
            return roi;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Builds the shadow in its own bitmap the size of the input, blurs it if softness is set,
        /// then composites into a third bitmap, so the input is only read.
        /// </summary>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            float met = Util.Ceiling(((NumberProperty)property["柔らかさ"]).DoubleValue * l.ResolutionRate);
            double dist = ((NumberProperty)property["距離"]).DoubleValue * l.ResolutionRate;
            bool onlyshadow = ((BooleanProperty)property["シャドウのみ"]).Boolean;
            // Maps opacity 0–100 to a factor of 0–255, used below to scale each source alpha.
            float index = ((NumberProperty)property["不透明度"]).SingleValue * 2.55f;
            // With no offset, no softness and shadow-only off, nothing is rendered and the input
            // is returned as it came.
            if (dist > 0 || met > 0 || onlyshadow) //必要な場合にだけ計算を行う
            {
                int n = Util.Ceiling(met);
                double rad = 0.017453292519943295 * (((RadianProperty)property["方向"]).Angle - 90);

                // Each allocation is announced to the cache manager before it is made and
                // registered as a weak cache entry afterwards; the destination bitmap repeats the
                // same pairing.
                CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                NBitmap shadow = new NBitmap(image.Width, image.Height);
                CacheManager.Manager.AddWeakCache(shadow, shadow.DataSize);

                byte[] data = image.GetData();
                byte[] sdata = shadow.GetData();
                int imageWidth = image.Width;
                int imageHeight = image.Height;

                // Fills the whole shadow with the shadow colour, with alpha taken from the
                // opacity. The loops below overwrite byte 3 of every pixel, so only the colour
                // channels of this fill survive.
                Util.FillRect(sdata, Color.FromArgb((int)Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55), ((ColorProperty)property["シャドウのカラー"]).Color).ToArgb(), 0, 0, shadow.Width, shadow.Height, shadow.Width * 4);

                // Both branches do the same per-row work; each row touches only its own bytes.
                if (Parallel.CanMultiThreading)
                {
                    int index1 = 0, index2 = imageHeight;
                    Parallel.For(index1, index2, (h) =>
                    {
                        for (int x = 0, p = h * imageWidth * 4 + 3; x < imageWidth; x++, p += 4)
                        {
                            // Byte 3 of the pixel becomes source alpha × opacity factor / 255. For
                            // example, opacity 50 gives a factor of 127.5, so a fully opaque
                            // source pixel yields (byte)127.5 = 127 and a transparent one stays 0.
                            sdata[p] = (byte)(index * data[p] * 0.003921568627451f);
                        }
                    });
                }
                else
                {
                    for (int h = 0; h < imageHeight ; h++)
                        for (int x = 0, p = h * imageWidth * 4 + 3; x < imageWidth; x++, p += 4)
                        {
                            sdata[p] = (byte)(index * data[p] * 0.003921568627451f);
                        }
                }

                // Blurs only when the margin is at least one pixel, with radius met and channel
                // argument 3, the same byte the loops wrote. Fast mode selects the normal blur;
                // otherwise the Gaussian blur is used.
                if (n > 0)
                {
                    if (((BooleanProperty)property["高速モード"]).Boolean) Blur.ChannelNormalBlur(shadow, new System.Drawing.Rectangle(0, 0, imageWidth, imageHeight), met, 3);
                    else Blur.ChannelGaussianBlur(shadow, new System.Drawing.Rectangle(0, 0, imageWidth, imageHeight), met, 3, false);
                }

                CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                NBitmap dest = new NBitmap(image.Width, image.Height);
                CacheManager.Manager.AddWeakCache(dest, dest.DataSize);

                BlendableGraphics g = new BlendableGraphics(dest);

                // Shadow-only keeps the original image outside the interest rectangle, clears
                // everything inside it, and draws only the shadow there using blend method 1.
                if (onlyshadow)
                {
                    g.Interpolation = false;
                    g.DrawImage(image, PointF.Empty);
                    g.Clip = roi.Interest;
                    g.Clear(System.Drawing.Color.Transparent);

                    g.Interpolation = true;

                    g.BlendMethod = 1;

                    // The offset is the distance along the angle without the blur margin.
                    // Interpolation is on, so fractional offsets such as 3.54 are resampled rather
                    // than snapped.
                    g.DrawImage(shadow, new System.Drawing.PointF((float)(dist * Math.Cos(rad)), (float)(dist * Math.Sin(rad))));
                }
                else
                {
                    // Draws the shadow first, clipped to the interest area, then the original on
                    // top at the origin across the full bitmap without interpolation, so the image
                    // covers the shadow beneath it.
                    g.Clip = roi.Interest;
                    g.Interpolation = true;
                    g.DrawImage(shadow, new System.Drawing.PointF((float)(dist * Math.Cos(rad)), (float)(dist * Math.Sin(rad)))); //シャドウを書く

                    g.Clip = new System.Drawing.Rectangle(0, 0, image.Width, image.Height);
                    g.Interpolation = false;
                    g.DrawImage(image, PointF.Empty); //元画像を書く

                }

                // The input bitmap is disposed here, so once a shadow has been drawn the caller
                // must use only the returned bitmap.
                shadow.Dispose();
                image.Dispose();
                return dest;
            }

            return image;
        }

        public override void Dispose()
        {
        }
    }
}
