/*
 * Cuts a polygon-shaped hole or window into a layer's image, using the matte points as polygon
 * vertices in layer coordinates. ProcessingImage draws the polygon into a separate 32-bit bitmap
 * scaled by the layer's resolution rate and offset by the region's image position. It optionally
 * blurs that shape's edge, then hands it to Masking to keep either the inside or the outside.
 * Initialize must run before ProcessingImage, because the stored layer supplies the resolution
 * rate.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    public class GarbageMat:EffectBase
    {
        /// <summary>
        /// Layer passed to Initialize; only its ResolutionRate is read, to scale both the polygon
        /// and the blur radius.
        /// </summary>
        ILayer l;

        #region IEffectPlugin メンバ

        public override string PluginName
        {
            get { return "ガーベージマット"; }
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
            get { return "指定された頂点で囲まれた領域、または領域外を透明化します。"; }
        }

        public override string Category
        {
            get { return "マスク"; }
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

        /// <summary>
        /// The effect keeps no state beyond its properties, so nothing is saved and LoadInnerData
        /// ignores its input.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// ProcessingImage looks up these property name strings and GetControl binds to the same
        /// ones, so renaming one means changing all three places.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{
                new GarbageMatPointAddableProperty("マットポイント"),
                new SelectableProperty("マスク方向", 0, new string[]{"中", "外"}),
                new NumberProperty("境界をぼかす", 0.0, 300.0, 0.0),
                new BooleanProperty("高速モード", false)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new AddablePropertyEditControl("マットポイント", typeof(GarbageMatPointAddableProperty)),
                new SelectablePropertyEditControl("マスク方向"),
                new NumberPropertyEditControl("境界をぼかす", 1, NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("高速モード")
            };
        }

        /// <summary>
        /// The mask never grows or moves the area of interest, so the region is passed on
        /// unchanged.
        /// </summary>
        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            GarbageMatPointAddableProperty p = (GarbageMatPointAddableProperty)property["マットポイント"];
            // A polygon needs at least three vertices; with fewer, or an empty area of interest,
            // the image is returned untouched.
            if (p.Properties.Length > 2 && (roi.InterestWidth > 0 && roi.InterestHeight > 0))
            {
                // The blur radius is given at full resolution and scaled to the current one, e.g.
                // 10 at rate 0.5 gives 5 pixels.
                float blurAmt = (float)(((NumberProperty)property["境界をぼかす"]).DoubleValue * l.ResolutionRate);
                PointF[] point = p.GetAllPoint();
                NBitmap filler = null;
                Rectangle fillRect = new Rectangle();
                // The temporal cache stays locked while the scratch bitmap and its NBitmap copy
                // are built, and is released only after both exist.
                LockTemporalCache tempLock = new LockTemporalCache(image.DataSize);
                tempLock.Lock();
                using (Bitmap dst = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics dg = Graphics.FromImage(dst))
                    {
                        // Winding fill makes regions where a self-crossing outline overlaps itself
                        // count as inside rather than alternating.
                        using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
                        {
                            using (Matrix mat = new Matrix())
                            {
                                dg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                dg.SmoothingMode = SmoothingMode.HighQuality;
                                path.AddPolygon(point);
                                // With Append order the scale runs before the translation, so
                                // vertex (100, 50) at rate 0.5 with ImageX 20 and ImageY 10 lands
                                // at (70, 35).
                                mat.Scale((float)l.ResolutionRate, (float)l.ResolutionRate, MatrixOrder.Append);
                                mat.Translate((float)roi.ImageX, (float)roi.ImageY, MatrixOrder.Append);
                                dg.Transform = mat;
                                // Blue in Format32bppArgb memory sits in byte 0 of each pixel, and
                                // 0 is the value passed as the last argument to the blur and mask
                                // calls below.
                                dg.FillPath(Brushes.Blue, path);
                                RectangleF pathRect = path.GetBounds(mat);
                                // The transformed bounds are widened to whole pixels so the blur
                                // rectangle covers every partly filled pixel.
                                fillRect = new Rectangle(Util.Floor(pathRect.Left), Util.Floor(pathRect.Top), Util.Ceiling(pathRect.Width), Util.Ceiling(pathRect.Height));
                            }
                        }
                    }
                    // Reserves the scratch bitmap's size in bytes (4 per pixel) before the NBitmap
                    // copy is made.
                    CacheManager.Manager.DemandTemporalMemory(dst.Width * dst.Height * 4);
                    filler = new NBitmap(dst);
                    CacheManager.Manager.AddWeakCache(filler, filler.DataSize);
                }
                tempLock.Unlock();
                if (blurAmt > 0.0)
                {
                    // The edge can spread up to the blur radius past the shape, so the rectangle
                    // grows by the rounded-up radius on each side (4.2 grows it by 5), then is
                    // clipped to the area of interest.
                    fillRect.Inflate(Util.Ceiling(blurAmt), Util.Ceiling(blurAmt));
                    fillRect.Intersect(roi.Interest);
                    if (((BooleanProperty)property["高速モード"]).Boolean)
                    {
                        // Fast mode passes a third of the radius, e.g. 9 becomes 3, to
                        // ChannelNormalBlur.
                        Blur.ChannelNormalBlur(filler, fillRect, blurAmt / 3f, 0);
                    }
                    else
                    {
                        Blur.ChannelGaussianBlur(filler, fillRect, blurAmt, 0, false);
                    }
                }
                // 0 keeps the inside of the polygon and 1 the outside; any other value leaves the
                // image unmasked.
                switch (((SelectableProperty)property["マスク方向"]).Selected)
                {
                    case 0:
                        Masking.Mask(image, filler, roi.Interest, 0);
                        break;

                    case 1:
                        Masking.MaskInvert(image, filler, roi.Interest, 0);
                        break;
                }
                // The matte bitmap is only needed for this frame and is released here.
                filler.Dispose();
            }
            return image;
        }

        /// <summary>
        /// IsAudioEffect is false, so this path is not meant to be called.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotImplementedException();
        }

        public override void Dispose()
        {
        }
        #endregion
    }
}
