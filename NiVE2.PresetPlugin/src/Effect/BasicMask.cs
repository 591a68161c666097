/*
 * Makes the part of a video layer inside, or outside, a rectangle or ellipse transparent.
 * Initialize keeps the layer and its size at time 0, and that size only seeds the default position
 * so that a 200×200 shape starts centred. For each frame, ProcessingImage scales position and size
 * by the layer's resolution rate and draws the shape with GDI+ into a temporary bitmap as large as
 * the image. It can then blur that bitmap around the shape to soften the edge, and hands it with
 * the image to Masking.Mask or Masking.MaskInvert over the region of interest. The same image
 * object is returned.
 */
using System;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    public class BasicMask : EffectBase
    {
        public override string PluginName { get { return "マスク(基本図形)"; } }
        public override string Author { get { return "Taro Example"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "指定した図形の領域、または領域外を透明化します。"; } }
        public override string Category { get { return "マスク"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }
        /// <summary>
        /// Layer size at time 0 in layer units: pixels divided by the resolution rate and rounded
        /// up. Only GetDefaultProperty reads it, so if Initialize has not run the default position
        /// comes out as (-100, -100).
        /// </summary>
        private Size s = new Size();

        /// <summary>
        /// Layer given to Initialize. ProcessingImage reads its ResolutionRate on each frame to
        /// turn property values into buffer pixels.
        /// </summary>
        private ILayer l;

        public override void Initialize(ILayer layer)
        {
            l = layer;
            RectangleF r = layer.GetImageBounds(0);
            // Example: bounds of 320×240 at a rate of 0.5 give a size of 640×480.
            s = new Size((int)Math.Ceiling(r.Width / l.ResolutionRate), (int)Math.Ceiling(r.Height / layer.ResolutionRate));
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
            // The default position puts the top-left corner where a 200×200 shape sits centred, so
            // a 640×480 layer gets (220, 140). Size has a lower bound of 0 while position has no
            // bound, and the blur defaults to 0 within 0 to 300.
            return new PropertyBase[] {
                new VertexProperty("位置", new PointF(s.Width * 0.5f - 100, s.Height * 0.5f - 100), float.MaxValue, float.MinValue),
                new VertexProperty("サイズ", new SizeF(200, 200), float.MaxValue, 0),
                new BooleanProperty("中心を基準とする", false),
                new SelectableProperty("図形", 0, new string[]{ "四角形", "楕円" }),
                new SelectableProperty("マスク方向", 0, new string[]{ "中", "外" }),
                new NumberProperty("境界をぼかす", 0,300, 0),
                new BooleanProperty("高速モード",false)
            };
        }
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] { 
                new VertexPropertyEditControl("位置", 1, VertexPropertyEditControlType.PointFOrSizeF),
                new VertexPropertyEditControl("サイズ", 1, VertexPropertyEditControlType.PointFOrSizeF),
                new BooleanPropertyEditControl("中心を基準とする"),
                new SelectablePropertyEditControl("図形"),
                new SelectablePropertyEditControl("マスク方向"),
                new NumberPropertyEditControl("境界をぼかす", 1,NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("高速モード")
            };
        }

        /// <summary>
        /// Returns the region unchanged, because the mask only alters pixels already inside it.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            SizeF size = ((VertexProperty)property["サイズ"]).SizeFValue;
            PointF point = ((VertexProperty)property["位置"]).PointFValue;
            int imageWidth = image.Width;
            int imageHeight = image.Height;

            // Property values are in layer units, and multiplying by ResolutionRate gives buffer
            // pixels. A 200×200 size at a rate of 0.5 becomes 100×100.
            size = new SizeF(size.Width * (float)l.ResolutionRate, size.Height * (float)l.ResolutionRate);
            // With centre anchoring, the position marks the shape's centre, so half the scaled
            // size is subtracted. Position (320, 240) at a rate of 0.5 with a scaled size of
            // 100×100 gives a top-left corner of (110, 70).
            if (((BooleanProperty)property["中心を基準とする"]).Boolean)
            {
                point = new PointF(point.X * (float)l.ResolutionRate - size.Width * 0.5f, point.Y * (float)l.ResolutionRate - size.Height * 0.5f);
            }
            else
            {
                point = new PointF(point.X * (float)l.ResolutionRate, point.Y * (float)l.ResolutionRate);
            }
            NBitmap sampler = null;
            // The mask is built when the shape overlaps the region of interest or the outside is
            // masked. Otherwise the image is returned untouched, which leaves it fully visible.
            if (((SelectableProperty)property["マスク方向"]).Selected == 1 || (size.Width + point.X >= roi.Interest.Left && point.X < roi.Interest.Right && size.Height + point.Y >= roi.Interest.Top && point.Y < roi.Interest.Bottom))
            {
                // The GDI+ bitmap and its NBitmap copy are both created while a temporal-cache
                // lock of the image's data size is held. The lock is released after tmp is
                // disposed.
                LockTemporalCache ltc = new LockTemporalCache(image.DataSize);
                ltc.Lock();
                using (Bitmap tmp = new Bitmap(imageWidth, imageHeight, PixelFormat.Format32bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(tmp))
                    {
                        // High-quality smoothing and pixel offset antialias the shape's edge,
                        // which is what the blur later softens further.
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Both translations are appended, so a shape drawn at (0, 0) lands at the
                        // scaled position plus the ROI's image offset. That offset moves layer
                        // coordinates into buffer coordinates.
                        g.TranslateTransform(roi.ImageX, roi.ImageY, MatrixOrder.Append);
                        g.TranslateTransform(point.X, point.Y, MatrixOrder.Append);
                        int shape = ((SelectableProperty)property["図形"]).Selected;
                        // Only indices 0 and 1 draw anything. Any other value leaves tmp without a
                        // shape.
                        switch (shape)
                        {
                            case 0:
                                g.FillRectangle(Brushes.Blue, 0, 0, size.Width, size.Height);
                                break;
                            case 1:
                                g.FillEllipse(Brushes.Blue, 0, 0, size.Width, size.Height);
                                break;
                        }
                    }
                    // Memory for the NBitmap copy is requested from the cache manager before the
                    // copy is made, and the copy is then registered as a weak cache entry of its
                    // own data size.
                    CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                    sampler = new NBitmap(tmp);
                    CacheManager.Manager.AddWeakCache(sampler, sampler.DataSize);
                }
                ltc.Unlock();
                // The blur amount is also in layer units, so it is scaled the same way as the
                // size.
                float blur = ((NumberProperty)property["境界をぼかす"]).SingleValue * (float)l.ResolutionRate;
                if (blur > 0)
                {
                    // The blur covers only the shape's bounds, grown by the rounded-up radius on
                    // every side and clipped to the image. Example: with the shape at buffer x 5,
                    // a radius of 10 and a width of 100, the rectangle starts at x 0 and is
                    // min(120, imageWidth) wide.
                    int filterSize = Util.Ceiling(blur);
                    // Rebased to buffer coordinates so that the blur rectangle matches where the
                    // shape was drawn in tmp.
                    point = new PointF(point.X + roi.ImageX, point.Y + roi.ImageY);
                    // Fast mode calls ChannelNormalBlur with a third of the radius. The other path
                    // runs ChannelGaussianBlur with the full radius.
                    if (((BooleanProperty)property["高速モード"]).Boolean)
                    {
                        Blur.ChannelNormalBlur(sampler,
                                new Rectangle(Util.Max(Util.Floor(point.X) - filterSize, 0), Util.Max(Util.Floor(point.Y) - filterSize, 0),
                                    Util.Min(Util.Ceiling(size.Width) + filterSize + filterSize, imageWidth - Util.Max(Util.Floor(point.X) - filterSize, 0)),
                                    Util.Min(Util.Ceiling(size.Height) + filterSize + filterSize, imageHeight - Util.Max(Util.Floor(point.Y) - filterSize, 0))),
                                blur / 3f, 0);
                    }
                    else
                    {
                        Blur.ChannelGaussianBlur(sampler,
                                new Rectangle(Util.Max(Util.Floor(point.X) - filterSize, 0), Util.Max(Util.Floor(point.Y) - filterSize, 0),
                                    Util.Min(Util.Ceiling(size.Width) + filterSize + filterSize, imageWidth - Util.Max(Util.Floor(point.X) - filterSize, 0)),
                                    Util.Min(Util.Ceiling(size.Height) + filterSize + filterSize, imageHeight - Util.Max(Util.Floor(point.Y) - filterSize, 0))),
                                blur, 0, false);
                    }
                }
                int mask = ((SelectableProperty)property["マスク方向"]).Selected;
                // Direction 0 calls Masking.Mask and direction 1 calls MaskInvert, both limited to
                // the region of interest.
                switch (mask)
                {
                    case 0:
                        Masking.Mask(image, sampler, roi.Interest, 0);
                        break;
                    case 1:
                        Masking.MaskInvert(image, sampler, roi.Interest, 0);
                        break;
                }
                // The sampler serves only this frame and is disposed once the mask has been
                // applied.
                sampler.Dispose();
            }
            return image;
        }
        /// <summary>
        /// Video only: IsAudioEffect is false, so audio processing throws.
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
