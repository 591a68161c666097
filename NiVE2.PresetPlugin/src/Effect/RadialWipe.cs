/*
 * Hides part of a layer in a radial wipe by setting the alpha byte to zero for pixels whose angle
 * around a chosen center falls inside a sector that grows with the progress value. The host takes
 * the property list and the matching edit controls, then calls ProcessingImage for each frame with
 * those properties and a region of interest. The layer stored by Initialize supplies the
 * resolution rate and the default image size. ProcessingImage turns each pixel's offset from the
 * center into an angle scaled to image-width units and tests it against a window that slides with
 * progress. When the border setting is positive, it draws the sector into a separate mask and
 * blurs that mask before applying it.
 */
using System;
using System.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// Keeps no per-frame state; each frame result comes only from the properties passed in and the
    /// layer field.
    /// </summary>
    public class RadialWipe : Plugin.Interface.EffectBase
    {
        /// <summary>
        /// Set by Initialize and read for ResolutionRate and image bounds, so Initialize must run
        /// before GetDefaultProperty or ProcessingImage.
        /// </summary>
        private Plugin.Interface.ILayer l;
        public override string PluginName { get { return "放射状ワイプ"; } }
        public override string Author { get { return "example_author"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "指定された中心点から放射状に伸びるワイプを適用します。"; } }
        public override string Category { get { return "トランジション"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }
        public override void Initialize(Plugin.Interface.ILayer layer)
        {
            l = layer;
        }

        /// <summary>
        /// The effect has no inner data beyond its properties, so nothing is saved and
        /// LoadInnerData ignores its argument.
        /// </summary>
        public override object SaveInnerData() { return null; }

        public override void LoadInnerData(object data) { }

        public override Plugin.Interface.PropertyBase[] GetDefaultProperty()
        {
            // GetImageBounds gives the size at the current resolution, and dividing by
            // ResolutionRate turns it back into unscaled units; ProcessingImage multiplies the
            // center by the same rate. With rate 0.5 and bounds 960x540, the default center is
            // (960, 540).
            var size = l.GetImageBounds(0.0).Size;
            size = new SizeF((float)(size.Width / l.ResolutionRate), (float)(size.Height / l.ResolutionRate));
            // Names here must match GetControl and the keys read in ProcessingImage. The first
            // number is a percentage that ProcessingImage scales by 0.01, and the three wipe
            // choices map to switch cases 0, 1 and 2.
            return new Plugin.Interface.PropertyBase[]{ new Plugin.Property.NumberProperty("変換終了", 0, 100, 0),
                                                        new Plugin.Property.RadianProperty("ワイプ角度", 0, 0.0),
                                                        new NiVE2.Plugin.Property.VertexProperty("中心点", new PointF(size.Width * 0.5f, size.Height * 0.5f), float.MaxValue, float.MinValue),
                                                        new Plugin.Property.SelectableProperty("ワイプ", 0, "時計廻り", "反時計廻り", "両方"),
                                                        new Plugin.Property.NumberProperty("境界をぼかす", 0, double.MaxValue, 0.0),
                                                        new NiVE2.Plugin.Property.BooleanProperty("高速モード", false) };
        }

        public override Plugin.Interface.PropertyEditControlBase[] GetControl()
        {
            // Each control is bound to a property from GetDefaultProperty by the same name, in the
            // same order.
            return new Plugin.Interface.PropertyEditControlBase[]{ new Plugin.Controls.NumberPropertyEditControl("変換終了", 1, Plugin.Controls.NumberPropertyEditControlType.Double),
                                                                    new Plugin.Controls.RadianPropertyEditControl("ワイプ角度"),
                                                                    new Plugin.Controls.VertexPropertyEditControl("中心点", 1, Plugin.Controls.VertexPropertyEditControlType.PointFOrSizeF),
                                                                    new Plugin.Controls.SelectablePropertyEditControl("ワイプ"),
                                                                    new Plugin.Controls.NumberPropertyEditControl("境界をぼかす", 1, Plugin.Controls.NumberPropertyEditControlType.Double),
                                                                    new Plugin.Controls.BooleanPropertyEditControl("高速モード") };
        }

        /// <summary>
        /// Returns the region as given, without enlarging it.
        /// </summary>
        public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase> property, double time)
        {
            return roi;
        }

        public override NiVE2.Drawing.NBitmap ProcessingImage(NiVE2.Drawing.NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
        {
            // Progress runs from 0 to 1; at 0 or below, neither branch runs and the image is
            // returned untouched.
            var t = ((NiVE2.Plugin.Property.NumberProperty)property["変換終了"]).SingleValue * 0.01f;
            // Full progress clears alpha over the whole interest rectangle with no angle test and
            // no border blur.
            if (t == 1f) //100%の時は画像を0にする
            {
                int x = roi.Interest.Left;
                int y = roi.Interest.Top, right = roi.Interest.Right, bottom = roi.Interest.Bottom;
                int w = image.Width;
                if (Parallel.CanMultiThreading)
                {
                    var DATA = image.GetData();
                    Parallel.For(y, bottom, (i) =>
                    {
                        // Offset of the alpha byte of pixel (x, i), with 4 bytes per pixel and
                        // rows exactly w pixels wide; for w 1920, x 10 and i 2 it is (3840 + 10) *
                        // 4 + 3 = 15403. Each row writes only its own bytes, so rows can run in
                        // parallel.
                        int j = x, p = (i * w + x) * 4 + 3;
                        while (j < right)
                        {
                            DATA[p] = 0;
                            ++j;
                            p += 4;
                        }
                    });
                }
                else
                {
                    // The same row loop, run on one thread when multithreading is unavailable.
                    var DATA = image.GetData();
                    for (int i = y; i < bottom; i++)
                    {
                        int j = x, p = (i * w + x) * 4 + 3;
                        while (j < right)
                        {
                            DATA[p] = 0;
                            ++j;
                            p += 4;
                        }
                    }
                }
            }
            else if (t > 0f)
            {
                var baseP = ((NiVE2.Plugin.Property.VertexProperty)property["中心点"]).PointFValue;
                // The half size subtracted here cancels the half subtracted again for each pixel
                // below, so xx ends up as x - center.X * rate - roi.ImageX; the same holds for y,
                // which gives the pixel's offset from the center.
                float baseX = baseP.X * (float)l.ResolutionRate - image.Width * 0.5f + roi.ImageX,
                      baseY = baseP.Y * (float)l.ResolutionRate - image.Height * 0.5f + roi.ImageY;
                // Blur radius, in pixels at the current resolution.
                float border = (float)(((NiVE2.Plugin.Property.NumberProperty)property["境界をぼかす"]).DoubleValue * l.ResolutionRate);
                // Angle is treated as degrees and converted to radians; sin and cos rotate each
                // pixel offset, so the direction where the sweep starts follows the angle.
                float sin = (float)Math.Sin(((NiVE2.Plugin.Property.RadianProperty)property["ワイプ角度"]).Angle * System.Math.PI / 180.0),
                      cos = (float)Math.Cos(((NiVE2.Plugin.Property.RadianProperty)property["ワイプ角度"]).Angle * System.Math.PI / 180.0);
                // kakudo below maps the -π..π range of atan2 onto -iw..iw through wpi. The cleared
                // window [MASKX, MASKX + wipeMask] is wipeMask wide, which is 2 * iw, so
                // one window can span every angle. For a 1920x1080 image: wipeMask 3840, half
                // 1920, kakudo runs from -1920 to 1920.
                float wipeMask = (image.Width * 2);
                // half equals iw, the largest magnitude kakudo can reach.
                float half = wipeMask * 0.5f;
                double wpi = image.Width / Math.PI;

                int left, top, right, bottom;
                left = roi.Interest.Left;
                top  = roi.Interest.Top;
                right = roi.Interest.Right;
                bottom = roi.Interest.Bottom;
                int iw = image.Width;
                int ih = image.Height;
                byte[] DST = null;
                NiVE2.Drawing.NBitmap NEWIM = null;
                // With a border, the sector is drawn into a new bitmap filled white, whose alpha
                // starts at 255 everywhere, so the loops only clear it. Without a border, the
                // loops clear the image's own alpha directly.
                if (border > 0f)
                {
                    // Temporary memory of the image's data size is requested before the
                    // allocation, and the new bitmap is registered as a weak cache entry.
                    NiVE2.Utils.Cache.CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                    NEWIM = new NiVE2.Drawing.NBitmap(image.Width, image.Height);
                    NiVE2.Utils.Cache.CacheManager.Manager.AddWeakCache(NEWIM, NEWIM.DataSize);
                    DST = NEWIM.GetData();
                    Util.FillRect(DST, Color.White.ToArgb(), 0, 0, iw, ih, iw * 4);
                }
                else
                    DST = image.GetData();
                // Cases follow the order of the three wipe choices in GetDefaultProperty.
                switch (((NiVE2.Plugin.Property.SelectableProperty)property["ワイプ"]).Selected)
                {
                    case 0: //時計廻り
                        {
                            // Clockwise: clears kakudo in [MASKX, MASKX + 2 * iw], and the upper
                            // bound never drops below iw, so only the lower edge moves. With iw
                            // 1920 and t 0.25, MASKX is 960 and kakudo 960..1920 is cleared, a
                            // quarter turn. At t 0.5, MASKX is 0 and half the circle is cleared.
                            var MASKX = (1f - t * 2f) * half;
                            // The parallel and single-threaded row bodies in each case are
                            // identical copies and must be changed together.
                            if (Parallel.CanMultiThreading)
                                Parallel.For(top, bottom, (h) =>
                                {
                                    double xx, xt, yt;
                                    float kakudo;
                                    // y and xx are the pixel's offsets from the center. At angle
                                    // 0, xt equals y and yt equals xx, so kakudo is 0 straight
                                    // below the center (larger row index) and ±iw straight above
                                    // it, where the seam lies.
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if (kakudo >= MASKX && kakudo <= wipeMask + MASKX)
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                });
                            else
                                for (int h = top; h < bottom; h++)
                                {
                                    // Single-threaded copy of the row body above.
                                    double xx, xt, yt;
                                    float kakudo;
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if (kakudo >= MASKX && kakudo <= wipeMask + MASKX)
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                }
                        }
                        break;
                    case 1: //反時計廻り
                        {
                            // Counterclockwise: MASKX is (2t - 1) * half and the test is inverted,
                            // so kakudo below MASKX is cleared; MASKX + 2 * iw always exceeds iw,
                            // so the upper test never fires. With iw 1920 and t 0.25, MASKX is
                            // -960 and kakudo -1920..-960 is cleared, growing from the seam in the
                            // other direction.
                            var MASKX = (1f - t * 2f) * -half;
                            if (Parallel.CanMultiThreading)
                                Parallel.For(top, bottom, (h) =>
                                {
                                    double xx, xt, yt;
                                    float kakudo;
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if ((kakudo < MASKX || kakudo > wipeMask + MASKX))
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                });
                            else
                                for (int h = top; h < bottom; h++)
                                {
                                    // Single-threaded copy of the counterclockwise row body.
                                    double xx, xt, yt;
                                    float kakudo;
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if ((kakudo < MASKX || kakudo > wipeMask + MASKX))
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                }
                        }
                        break;
                    case 2: //両方
                        {
                            // Both directions: MASKX is (1 - t) * half, and kakudo at or above
                            // MASKX or below -MASKX is cleared, so two sectors grow from ±iw
                            // toward 0. With iw 1920 and t 0.5, MASKX is 960, and kakudo 960..1920
                            // and -1920..-960 are cleared, half the circle in total.
                            var MASKX = (1f - t) * half;
                            if (Parallel.CanMultiThreading)
                                Parallel.For(top, bottom, (h) =>
                                {
                                    double xx, xt, yt;
                                    float kakudo;
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if (kakudo >= MASKX && kakudo <= wipeMask + MASKX)
                                            DST[p] = 0;
                                        // Here only kakudo < -MASKX can hold, because wipeMask -
                                        // MASKX is at least iw for t between 0 and 1.
                                        if (kakudo < -MASKX || kakudo > wipeMask - MASKX)
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                });
                            else
                                for (int h = top; h < bottom; h++)
                                {
                                    // Single-threaded copy of the two-sided row body.
                                    double xx, xt, yt;
                                    float kakudo;
                                    double y = h - ih * 0.5 - baseY;
                                    int x = left;
                                    int p = (h * iw + left) * 4 + 3;
                                    while (x < right)
                                    {
                                        xx = x - iw * 0.5 - baseX;
                                        xt = sin * xx + cos * y;
                                        yt = cos * xx - sin * y;
                                        kakudo = (float)(Math.Atan2(yt, xt) * wpi);
                                        if (kakudo >= MASKX && kakudo <= wipeMask + MASKX)
                                            DST[p] = 0;
                                        if (kakudo < -MASKX || kakudo > wipeMask - MASKX)
                                            DST[p] = 0;
                                        ++x;
                                        p += 4;
                                    }
                                }
                        }
                        break;
                }
                // Only the border path reaches here. The mask is blurred by border pixels, with
                // fast mode choosing the normal blur over the Gaussian one. Image and mask are
                // then passed to Masking.MaskInvert over the interest rectangle, and the mask is
                // released.
                if (NEWIM != null)
                {
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["高速モード"]).Boolean)
                        Blur.ChannelNormalBlur(NEWIM, roi.Interest, border, 3);
                    else
                        Blur.ChannelGaussianBlur(NEWIM, roi.Interest, border, 3, false);
                    Masking.MaskInvert(image, NEWIM, roi.Interest, 3);
                    NEWIM.Dispose();
                }
            }
            
            // All changes are made in place, so the same bitmap comes back on every path.
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase>[] property, double time)
        {
            // Throws; the effect declares itself video-only.
            throw new NotImplementedException();
        }

        public override void Dispose() { }
    }
}
