/*
 * Video-only effect that draws a lens flare onto each frame in one of three fixed presets, placed
 * by a light position and scaled by a brightness. Initialize must run first, because
 * GetDefaultProperty and ProcessingImage both read the stored layer. GetDefaultProperty uses it to
 * place the default light in unscaled units, and ProcessingImage uses it to scale that position to
 * the render resolution. ProcessingImage derives each element's centre with
 * LensFlareUtils.GetPosition and a per-element factor. It then draws circles and spikes into the
 * bitmap, and draws stripe images through a BlendableGraphics whose clip and transform are set
 * before each stripe. Every preset ends with DrawSpread, which builds, blurs, draws and disposes
 * five nested masks.
 */
using System;
using System.Linq;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    public class SimpleLensFlare : EffectBase
    {

        public override string PluginName
        {
            get { return "レンズフレア(シンプル)"; }
        }

        public override string Author
        {
            get { return "Taro"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージにレンズフレアを描画します。"; }
        }

        public override string Category
        {
            get { return "描画"; }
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
        /// Layer stored by Initialize; GetDefaultProperty and ProcessingImage dereference it, so
        /// both need Initialize to have run.
        /// </summary>
        ILayer l;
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
            // Layer bounds at time 0 divided by ResolutionRate give the unscaled size, and the
            // default light sits at a quarter of each side. For example, bounds of 960×540 at rate
            // 0.5 become 1920×1080, giving a default position of (480, 270).
            var size = l.GetImageBounds(0).Size;
            size = new SizeF(
                (float)(size.Width / l.ResolutionRate),
                (float)(size.Height / l.ResolutionRate));
            return new PropertyBase[] {
                new VertexProperty("光源の位置",
                    new PointF(size.Width * 0.25F,size.Height * 0.25F),Double.MaxValue,Double.MinValue),
                new NumberProperty("明るさ",1,Double.MaxValue,0),
                    new SelectableProperty("プリセット",0,"プリセット1","プリセット2","プリセット3"),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
                new VertexPropertyEditControl("光源の位置",1),
                new NumberPropertyEditControl("明るさ",0.1,NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("プリセット"),
            };
        }

        public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NiVE2.Drawing.NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
        {
            // An empty region of interest draws nothing and the image is returned as is.
            if (roi.InterestWidth > 0 && roi.InterestHeight > 0)
            {
                var g = new BlendableGraphics(image);
                // imgSize, the larger image side, is the base length for every element size, e.g.
                // 1920×1080 gives 1920, so the main glow circle gets Ceiling(1920 × 2) = 3840.
                var imgSize = Util.Max(roi.ImageWidth, roi.ImageHeight);
                var power = ((NumberProperty)property["明るさ"]).SingleValue;
                // The stored position is in unscaled units, matching GetDefaultProperty, and is
                // multiplied by ResolutionRate below to fit the rendered bitmap.
                var position = ((VertexProperty)property["光源の位置"]).PointFValue;
                position = new PointF(
                    position.X * (float)l.ResolutionRate,
                    position.Y * (float)l.ResolutionRate);
                // These g settings are made once before any preset runs and apply to every stripe
                // DrawImage and to the DrawSpread calls, which draw through g.
                g.BlendMethod = 2;
                g.Interpolation = true;
                // A brightness of zero draws nothing; every pen strength and spread colour below
                // is scaled by power.
                if (power > 0)
                {
                    // Selected indexes the three preset labels; any other value draws nothing.
                    switch (((SelectableProperty)property["プリセット"]).Selected)
                    {
                        case 0: //デフォルト
                            {
                                // Every element centre c is shifted by roi.ImageX and roi.ImageY
                                // before drawing, and every LensFlareUtils draw is limited to
                                // roi.Interest.
                                var c = LensFlareUtils.GetPosition(position,1, roi.Image.Size);
                                //スパイク
                                LensFlareUtils.DrawSpike(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, (int)imgSize, 0, 70, new LinearLightPen(Color.White, 1 * 0.1F * power));
                                //明部
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 2), new GammaGradientLightPen(Color.FromArgb(255, 112, 100), Color.FromArgb(255, 192, 160), 26.1, power));
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 0.2F), new RingPen(Color.FromArgb(255, 108, 60), 0.02F, 0.7F, 0.01F, 0.2F * power));
                                //レンズ像
                                var cDist = ((roi.ImageWidth * 0.5F - c.X) * (roi.ImageWidth * 0.5F - c.X) + (roi.ImageHeight * 0.5F - c.Y) * (roi.ImageHeight * 0.5F - c.Y)) /
                                    (float)Math.Pow(Math.Sqrt(roi.ImageWidth * roi.ImageWidth * 0.25F + roi.ImageHeight * roi.ImageHeight * 0.25F), 2) * 0.5F;
                                // cDist, computed above, is the squared distance from the image
                                // centre to c divided by the squared half-diagonal, then halved;
                                // Math.Pow(Math.Sqrt(v), 2) gives back v. It is 0 at the centre
                                // and 0.5 at a corner: for 1920×1080 with c at (0, 0), (960² +
                                // 540²) / (960² + 540²) × 0.5 = 0.5. The two lens images use
                                // factors 1 + cDist and -(1 + cDist), so they shift as the light
                                // moves off-centre.
                                c = LensFlareUtils.GetPosition(position, (1 + cDist), roi.Image.Size);
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 1.5F), new RingPen(Color.FromArgb(255, 213, 113),0.95F,0F,0.05F, 0.2F * power));
                                c = LensFlareUtils.GetPosition(position, -(1 + cDist), roi.Image.Size);
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 0.5F), new ChromaPen(0.875F, 0.925F, 0.05F, 0.2F * power));
                                //光芒
                                DrawSpread(g, position, roi.Image.Location, roi, Color.FromArgb(255, 128, 0), 7, imgSize * 0.07F, power * 0.5F, 2, 15, 0, 12);
                                break;
                            }
                        case 1: //ブルー
                            {
                                //大きい部分
                                var c = LensFlareUtils.GetPosition(position, 1, roi.Image.Size);
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 2), new GammaGradientLightPen(Color.FromArgb(64, 96, 255), Color.FromArgb(96, 160, 255), 5, power));
                                LensFlareUtils.DrawSpike(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 1.2F),0, 200, new LinearLightPen(Color.White, 1 * 0.1F * power));
                                LensFlareUtils.DrawSpike(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 1.2F),0, 50, new LinearLightPen(Color.White, 1 * 0.1F * power));
                                using (var stripe = LensFlareUtils.CreateStripe(Util.Ceiling(imgSize * 1.5F), Util.Ceiling(imgSize * 0.02F), new LinearGradientLightPen(Color.FromArgb(64, 128, 255), Color.FromArgb(25, 64, 255), 1.5F * power)))
                                {
                                    // The clip is roi.Interest intersected with a box that starts
                                    // at the floored top-left of the stripe centred on c and is
                                    // one pixel larger than the stripe each way; g.Clip keeps it
                                    // until reassigned.
                                    var clip = roi.Interest;
                                    clip.Intersect(new Rectangle(
                                        Util.Floor(c.X - stripe.Width * 0.5F) + roi.ImageX,
                                        Util.Floor(c.Y - stripe.Height * 0.5F) + roi.ImageY,
                                        stripe.Width + 1,
                                        stripe.Height + 1));
                                    g.Clip = clip;
                                    // Subtracting half the stripe size from c centres the stripe
                                    // on c.
                                    g.DrawImage(stripe, new PointF(c.X - stripe.Width * 0.5F + roi.ImageX, c.Y - stripe.Height * 0.5F + roi.ImageY));
                                }
                                //中間の部分
                                using (var stripe = LensFlareUtils.CreateStripe(Util.Ceiling(imgSize * 1.5F), Util.Ceiling(imgSize * 0.02F), new LinearGradientLightPen(Color.FromArgb(64, 128, 255), Color.FromArgb(25, 64, 255), 0.3F * power)))
                                {
                                    // The second, dimmer stripe (0.3 × power instead of 1.5 ×
                                    // power) is centred on the point GetPosition gives for factor
                                    // -1.
                                    c = LensFlareUtils.GetPosition(position, -1, roi.Image.Size);
                                    var clip = roi.Interest;
                                    clip.Intersect(new Rectangle(
                                        Util.Floor(c.X - stripe.Width * 0.5F) + roi.ImageX,
                                        Util.Floor(c.Y - stripe.Height * 0.5F) + roi.ImageY,
                                        stripe.Width + 1,
                                        stripe.Height + 1));
                                    g.Clip = clip;
                                    g.DrawImage(stripe, new PointF(c.X - stripe.Width * 0.5F + roi.ImageX, c.Y - stripe.Height * 0.5F + roi.ImageY));
                                }
                                //光芒
                                DrawSpread(g, position, roi.Image.Location, roi, Color.FromArgb(64, 128, 255), 10, imgSize * 0.07F, power, 5, 20, 20, 50);
                                break;
                            }
                        case 2://スタイリッシュレッド
                            {
                                //大きい部分
                                var c = LensFlareUtils.GetPosition(position, 1, roi.Image.Size);
                                using (var stripe = LensFlareUtils.CreateStripe(Util.Ceiling(imgSize * 0.6F), Util.Ceiling(imgSize * 0.02F), new LinearGradientLightPen(Color.FromArgb(189, 0, 0), Color.FromArgb(255, 191, 128), 0.9F * power)))
                                {
                                    // Both sides of this clip use stripe.Width, giving a square
                                    // around c, because the stripe is drawn rotated below rather
                                    // than along the x axis.
                                    var clip = roi.Interest;
                                    clip.Intersect(new Rectangle(
                                        Util.Floor(c.X - stripe.Width * 0.5F) + roi.ImageX,
                                        Util.Floor(c.Y - stripe.Width * 0.5F) + roi.ImageY,
                                        stripe.Width + 1,
                                        stripe.Width + 1));
                                    g.Clip = clip;
                                    // Each matrix moves the stripe's centre to the origin, rotates
                                    // and then moves to c, and DrawImage uses (0, 0) because the
                                    // position lives in the matrix. The stripe is drawn at 40, 100
                                    // and 160, each 60 apart.
                                    var mtx = new Matrix3D();
                                    mtx.Translate(-stripe.Width * 0.5F, -stripe.Height * 0.5F);
                                    mtx.Rotate(40);
                                    mtx.Translate(c.X + roi.ImageX, c.Y + roi.ImageY);
                                    g.Transform = mtx;
                                    g.DrawImage(stripe, new PointF(0, 0));
                                    // LoadIdentity clears the previous matrix before the next
                                    // rotation is built.
                                    mtx.LoadIdentity();
                                    mtx.Translate(-stripe.Width * 0.5F, -stripe.Height * 0.5F);
                                    mtx.Rotate(100);
                                    mtx.Translate(c.X + roi.ImageX, c.Y + roi.ImageY);
                                    g.Transform = mtx;
                                    g.DrawImage(stripe, new PointF(0, 0));
                                    mtx.LoadIdentity();
                                    mtx.Translate(-stripe.Width * 0.5F, -stripe.Height * 0.5F);
                                    mtx.Rotate(160);
                                    mtx.Translate(c.X + roi.ImageX, c.Y + roi.ImageY);
                                    g.Transform = mtx;
                                    g.DrawImage(stripe, new PointF(0, 0));
                                    // The transform is replaced with a newly constructed Matrix3D
                                    // so later drawing through g, including DrawSpread, does not
                                    // keep the last rotation.
                                    g.Transform = new Matrix3D();
                                }
                                //レンズ像
                                c = LensFlareUtils.GetPosition(position, -1, roi.Image.Size);
                                // Here cDist is measured from the point for factor -1 rather than
                                // factor 1, and the lens image then uses factor -1 - cDist.
                                var cDist = ((roi.ImageWidth * 0.5F - c.X) * (roi.ImageWidth * 0.5F - c.X) + (roi.ImageHeight * 0.5F - c.Y) * (roi.ImageHeight * 0.5F - c.Y)) /
                                    (float)Math.Pow(Math.Sqrt(roi.ImageWidth * roi.ImageWidth * 0.25F + roi.ImageHeight * roi.ImageHeight * 0.25F), 2) * 0.5F;
                                c = LensFlareUtils.GetPosition(position, -1 - cDist, roi.Image.Size);
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 0.45F), new ChromaPen(0.865F, 0.935F, 0.05F, 0.15F * power));
                                //明部
                                c = LensFlareUtils.GetPosition(position, 1, roi.Image.Size);
                                LensFlareUtils.DrawCircle(image, new PointF(c.X + roi.ImageX, c.Y + roi.ImageY), roi.Interest, Util.Ceiling(imgSize * 2), new GammaGradientLightPen(Color.FromArgb(189, 00, 00), Color.FromArgb(255, 172, 089), 5.8, power));
                                //光芒
                                DrawSpread(g, position, roi.Image.Location, roi, Color.Red, 10, imgSize * 0.07F, power, 5, 20, 30, 2);
                                break;
                            }
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// Builds five nested masks at 1.5, 1, 0.75, 0.375 and 0.1875 × size, blurring them when
        /// padRad is positive. It passes them all to LensFlareUtils.DrawSpread with count, seed and
        /// a colour scaled by brightness, then disposes them. A vertex below 3 selects circular
        /// masks; otherwise polygons with that many corners, turned by angle, are used.
        /// </summary>
        private void DrawSpread(NiVE2.Drawing.Drawing2D.BlendableGraphics g, PointF pos, PointF padding, Roi roi, Color c, float blur, float size, float brightness, int vertex, int count, float angle, int seed)
        {
            // rad is the square root of blur, e.g. about 2.65 for blur 7 and 3.16 for blur 10. The
            // padRad set here is always replaced in one of the branches below.
            var rad = (float)Math.Sqrt(blur);
            var padRad = Util.Ceiling(rad);
            SpreadMask mask1 = null, mask2 = null, mask3 = null, mask4 = null, mask5 = null;
            if (vertex < 3)
            {
                // Circle masks get three rad of padding, e.g. Ceiling(2.65 × 3) = 8 for blur 7;
                // preset 0 passes vertex 2 and so takes this path.
                padRad = Util.Ceiling(rad * 3);
                // Each mask receives m + padRad and m. With size 134.4 (imgSize 1920 × 0.07), the
                // largest gets m = Ceiling(201.6) = 202, and so 210 once padding is added.
                var m = Util.Ceiling(size * 1.5F);
                mask1 = LensFlareUtils.CreateCircleSpreadMask(m + padRad, m);
                m = Util.Ceiling(size);
                mask2 = LensFlareUtils.CreateCircleSpreadMask(m + padRad, m);
                m = Util.Ceiling(size * 0.75F);
                mask3 = LensFlareUtils.CreateCircleSpreadMask(m + padRad, m);
                m = Util.Ceiling(size * 0.375F);
                mask4 = LensFlareUtils.CreateCircleSpreadMask(m + padRad, m);
                m = Util.Ceiling(size * 0.1875F);
                mask5 = LensFlareUtils.CreateCircleSpreadMask(m + padRad, m);
            }
            else
            {
                // Polygon masks get two rad of padding, e.g. Ceiling(3.16 × 2) = 7 for blur 10,
                // which presets 1 and 2 pass with vertex 5.
                padRad = Util.Ceiling(rad * 2);
                var m = Util.Ceiling(size * 1.5F);
                mask1 = LensFlareUtils.CreatePolygonSpreadMask(m + padRad, m, vertex, angle);
                m = Util.Ceiling(size);
                mask2 = LensFlareUtils.CreatePolygonSpreadMask(m + padRad, m, vertex, angle);
                m = Util.Ceiling(size * 0.75F);
                mask3 = LensFlareUtils.CreatePolygonSpreadMask(m + padRad, m, vertex, angle);
                m = Util.Ceiling(size * 0.375F);
                mask4 = LensFlareUtils.CreatePolygonSpreadMask(m + padRad, m, vertex, angle);
                m = Util.Ceiling(size * 0.1875F);
                mask5 = LensFlareUtils.CreatePolygonSpreadMask(m + padRad, m, vertex, angle);
            }
            // padRad is zero when blur is zero, and the masks are then drawn unblurred; the
            // callers in this class pass 7 or 10.
            if (padRad>0)
            {
                // Memory for a mask1-sized buffer is requested before the MaskBlur is created, and
                // mask1 is built from the largest m. That one blur object serves all five masks
                // and is registered with AddWeakCache rather than disposed here.
                CacheManager.Manager.DemandTemporalMemory(mask1.Width * mask1.Height);
                var blursf = new MaskBlur(mask1.Width, mask1.Height, 0);
                CacheManager.Manager.AddWeakCache(blursf, blursf.DataSize);
                blursf.Blur(mask1, rad, 2);
                blursf.Blur(mask2, rad, 2);
                blursf.Blur(mask3, rad, 2);
                blursf.Blur(mask4, rad, 2);
                blursf.Blur(mask5, rad, 2);
            }
            // Each channel of c is multiplied by brightness and converted with Util.CastToByte;
            // preset 0 passes (255, 128, 0) with power × 0.5, so power 1 gives 127.5, 64 and 0
            // before conversion. roi.Image.Location is passed as padding, and each preset passes
            // its own fixed seed.
            LensFlareUtils.DrawSpread(g, new SpreadMask[] { mask1, mask2, mask3, mask4, mask5 }, count,
                Color.FromArgb(Util.CastToByte(c.R * brightness), Util.CastToByte(c.G * brightness), Util.CastToByte(c.B * brightness)), pos, padding, 0, roi, seed);
            //マスク開放
            mask1.Dispose();
            // All five masks are disposed after drawing, whether or not they were blurred.
            mask2.Dispose();
            mask3.Dispose();
            mask4.Dispose();
            mask5.Dispose();
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // Audio is never routed here because IsAudioEffect is false; a call throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
