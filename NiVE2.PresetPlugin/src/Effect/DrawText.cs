/*
 * A video effect that lays the "テキスト" string out as a vector glyph path, scales it by the layer's
 * resolution rate and renders it into a tight temporary bitmap, filled and optionally outlined. It
 * then blends that bitmap onto the layer image, placed by the vertical and horizontal alignment
 * choices within the ROI image rectangle and clipped to the interest area. Properties are looked
 * up by their Japanese names, so GetDefaultProperty, GetControl and ProcessingImage must all use
 * the same keys. Initialize must run before ProcessingImage, because rendering reads the stored
 * layer.
 */
using System;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// テキスト描画クラス
    /// </summary>
    public class DrawText : EffectBase
    {
        #region IExtensionPlugin メンバ

        public override string PluginName { get { return "テキスト"; } }

        public override string Author { get { return "dalsario"; } }

        public override string InfoLink { get { return ""; } }

        public override string Description { get { return "テキストを描画します。"; } }

        public override string Category { get { return "テキスト"; } }

        /// <summary>
        /// Only video is reported, and ProcessingAudio below hands its input back unchanged.
        /// </summary>
        public override bool IsAudioEffect { get { return false; } }

        public override bool IsVideoEffect { get { return true; } }

        #endregion

        #region IEffectVideoPlugin メンバ

        /// <summary>
        /// Layer given to Initialize; ProcessingImage reads its ResolutionRate, so calling it
        /// before Initialize dereferences null.
        /// </summary>
        ILayer l;
        public override void Initialize(ILayer layer)
        {
            l = layer;
        }

        /// <summary>
        /// The effect keeps no state beyond its properties, so nothing is saved and LoadInnerData
        /// ignores what it is given.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// These names are the dictionary keys that ProcessingImage casts by type; renaming or
        /// retyping one here needs the same change there and in GetControl.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            using (Font fo = new Font("MS UI Gothic", 9, FontStyle.Regular, GraphicsUnit.Point, 128))
            {
                return new PropertyBase[]
                {
                    new StringProperty("テキスト","Text"),
                    new FontProperty("フォント",fo),
                    new ColorProperty("文字色",Color.Black),
                    new SelectableProperty("縦配置",1,new string[]{
                        "上","中心","下",}),
                    new SelectableProperty("横配置",1,new string[]{
                        "左","中心","右",}),
                    new BooleanProperty("縁取り",false),
                    new ColorProperty("縁の色",Color.Black),
                    new NumberProperty("縁の太さ",1,1000,1),
                    new NumberProperty("不透明度",100,100,0)
                };
            }
        }

        /// <summary>
        /// One edit control per property, bound by the same names as GetDefaultProperty.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new StringPropertyEditControl("テキスト"),
                new FontPropertyEditControl("フォント"),
                new ColorPropertyEditControl("文字色"),
                new SelectablePropertyEditControl("縦配置"),
                new SelectablePropertyEditControl("横配置"),
                new BooleanPropertyEditControl("縁取り"),
                new ColorPropertyEditControl("縁の色"),
                new NumberPropertyEditControl("縁の太さ",1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("不透明度",1,NumberPropertyEditControlType.Double)
            };
        }

        /// <summary>
        /// The effect neither grows nor shrinks the region it needs, so the incoming ROI is passed
        /// through.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        } 

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Opacity runs 0 to 100, and scaling by 2.55 maps it onto a byte alpha, rounded to even:
            // 100 gives 255, 50 gives 127.
            byte alpha = Utils.Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
            // A fully transparent result or an empty interest area would change nothing, so the
            // image is returned before any path or bitmap is built.
            if ((alpha == 0) || (roi.InterestWidth <= 0) || (roi.InterestHeight <= 0)) return image;
            // Winding fill makes overlapping glyph contours fill together instead of cancelling
            // each other out.
            using (GraphicsPath p = new GraphicsPath(FillMode.Winding))
            {
                FontProperty fo = (FontProperty)property["フォント"];
                // Keeps the chosen text color's RGB but replaces its alpha with the
                // opacity-derived value.
                Color tc = Color.FromArgb(alpha, ((ColorProperty)property["文字色"]).Color);
                using (Matrix m = new Matrix())
                {
                    // The same scale matrix feeds both GetBounds and the drawing transform, so the
                    // bitmap size matches what is drawn; a rate of 0.5 turns a 40-unit-wide path
                    // into a 20-pixel-wide image.
                    m.Scale((float)l.ResolutionRate, (float)l.ResolutionRate, MatrixOrder.Append);
                    // Stays null when the path has no area, as with empty text, and then nothing
                    // is blended.
                    NBitmap tb = null;
                    using (var ff = new FontFamily(fo.FontFamily))
                    using (var sf = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit))
                    {
                        // Vertical fonts lay glyphs top to bottom; NoWrap keeps lines from
                        // breaking, because the layout has no box to wrap in.
                        if (fo.Vertical) sf.FormatFlags |= StringFormatFlags.DirectionVertical;
                        // The path starts at the origin with fo.Size as em size, so bounds may
                        // have a nonzero X/Y offset that the translation below removes.
                        p.AddString(((StringProperty)property["テキスト"]).Text,ff,(int)fo.Style,fo.Size,new PointF(),sf);
                    }
                    if (((BooleanProperty)property["縁取り"]).Boolean)
                    {
                        using (var pe = new Pen(Color.FromArgb(alpha, ((ColorProperty)property["縁の色"]).Color), ((NumberProperty)property["縁の太さ"]).SingleValue))
                        {
                            // Round caps and joins keep thick outlines from spiking at sharp glyph
                            // corners.
                            pe.StartCap = LineCap.Round;
                            pe.LineJoin = LineJoin.Round;
                            pe.EndCap = LineCap.Round;
                            // Bounds computed with the pen include the stroke, which reaches
                            // outside the glyphs by half its width.
                            RectangleF rect = p.GetBounds(m, pe);
                            if (rect.Width > 0 && rect.Height > 0)
                            {
                                // Sizes round up to whole pixels; a width of 10.3 gives 11, and
                                // the spare 0.7 is split evenly by the translation below.
                                int tw = (int)Math.Ceiling(rect.Width), th = (int)Math.Ceiling(rect.Height);
                                var lc = new LockTemporalCache(tw * th * 8);
                                // Held from before the bitmap is allocated until after the result
                                // is handed to the cache manager.
                                lc.Lock();
                                using (Bitmap t = new Bitmap(tw, th, PixelFormat.Format32bppArgb))
                                {
                                    using (Graphics g = Graphics.FromImage(t))
                                    using (SolidBrush br = new SolidBrush(tc))
                                    {
                                        // Starts fully transparent so only glyph and outline
                                        // pixels carry color into the blend.
                                        g.Clear(Color.Transparent);
                                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                        g.SmoothingMode = SmoothingMode.HighQuality;
                                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                                        g.Transform = m;
                                        // Appended after the scale, so the shift is in pixels:
                                        // with rect.X = -1.5, width 10.3 and tw 11, x moves by 1.5
                                        // + 0.35 = 1.85, centring the path.
                                        g.TranslateTransform(-rect.X + (tw - rect.Width) * 0.5f, -rect.Y + (th - rect.Height) * 0.5f, System.Drawing.Drawing2D.MatrixOrder.Append);
                                        // The stroke goes first and the fill over it, so the fill
                                        // hides the stroke's inner half and the outline shows only
                                        // outside the glyphs.
                                        g.DrawPath(pe, p);
                                        g.FillPath(br, p);
                                    }
                                    // The NBitmap is built while the GDI+ bitmap is still alive; t
                                    // is disposed when this block ends.
                                    tb = new NBitmap(t);
                                }
                                // Registered with the cache manager under its DataSize.
                                CacheManager.Manager.AddWeakCache(tb, tb.DataSize);
                                lc.Unlock();
                            }
                        }
                    }
                    else
                    {
                        // Without a pen the bounds cover only the glyph outlines.
                        RectangleF rect = p.GetBounds(m);
                        if (rect.Width > 0 && rect.Height > 0)
                        {
                            int tw = (int)Math.Ceiling(rect.Width), th = (int)Math.Ceiling(rect.Height);
                            var lc = new LockTemporalCache(tw * th * 8);
                            lc.Lock();
                            using (Bitmap t = new Bitmap(tw, th, PixelFormat.Format32bppArgb))
                            {
                                using (Graphics g = Graphics.FromImage(t))
                                using (SolidBrush br = new SolidBrush(tc))
                                {
                                    g.Clear(Color.Transparent);
                                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    g.SmoothingMode = SmoothingMode.HighQuality;
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                                    g.Transform = m;
                                    g.TranslateTransform(-rect.X + (tw - rect.Width) * 0.5f, -rect.Y + (th - rect.Height) * 0.5f, System.Drawing.Drawing2D.MatrixOrder.Append);
                                    // Same setup as the outlined branch, but only the fill is
                                    // drawn.
                                    g.FillPath(br, p);
                                }
                                tb = new NBitmap(t);
                            }
                            CacheManager.Manager.AddWeakCache(tb, tb.DataSize);
                            lc.Unlock();
                        }
                    }
                    if (tb != null)
                    {
                        BlendableGraphics g = new BlendableGraphics(image);
                        // Clipping to the interest area keeps pixels outside the ROI unchanged.
                        g.Clip = roi.Interest;
                        g.Interpolation = true;
                        g.BlendMethod = 0; // Normal
                        // Starts at the ROI image's top-left corner, which is the placement for
                        // index 0 on either axis.
                        float x = roi.ImageX, y = roi.ImageY;
                        switch (((SelectableProperty)property["縦配置"]).Selected)
                        {
                            case 1:
                                // Centre: with an image height of 100 and text height 30, y moves
                                // down by 50 - 15 = 35.
                                y += roi.ImageHeight * 0.5f - tb.Height * 0.5f;
                                break;
                            case 2:
                                // Bottom: the same numbers give y += 70, which goes negative when
                                // the text is taller than the image.
                                y += roi.ImageHeight - tb.Height;
                                break;
                        }
                        switch (((SelectableProperty)property["横配置"]).Selected)
                        {
                            case 1:
                                // Horizontal centring follows the same arithmetic as the vertical
                                // case, using widths.
                                x += roi.ImageWidth * 0.5f - tb.Width * 0.5f;
                                break;
                            case 2:
                                x += roi.ImageWidth - tb.Width;
                                break;
                        }
                        // The position can be fractional, and with Interpolation on the bitmap is
                        // resampled at that sub-pixel offset.
                        g.DrawImage(tb, new PointF(x, y));
                        tb.Dispose();
                    }
                }
            }
            // The input image is drawn into and returned as the same instance.
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            return audio;
        }

        /// <summary>
        /// Every GDI+ object and temporary bitmap is released inside ProcessingImage, leaving
        /// nothing to free here.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion
    }
}
