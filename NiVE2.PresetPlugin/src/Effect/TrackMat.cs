/*
 * Applies a track matte: the alpha of the layer being processed is scaled pixel by pixel by a
 * value read from another layer's image at the same moment. ProcessingImage reads the chosen layer
 * code and matte source, then fetches that layer's image through Util.GetSourceImage at the world
 * time of the current frame. When the sizes differ, it redraws the matte at the processed image's
 * size, either stretched or centered. It then multiplies each alpha byte in the interest rectangle
 * by the matte's alpha, luminance or one color channel divided by 255, optionally inverted. The
 * layer kept by Initialize supplies the composition and the time conversion.
 */
using System;
using System.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    [Plugin.Utils.UseLayerAttribute()]
    public class TrackMat : Plugin.Interface.EffectBase
    {
        /// <summary>
        /// Set in Initialize; its Composition feeds both the layer picker in GetControl and the
        /// matte lookup in ProcessingImage, so Initialize must run first.
        /// </summary>
        private Plugin.Interface.ILayer l;
        public override string PluginName { get { return "トラックマット"; } }
        public override string Author { get { return "example_author"; } }
        public override string InfoLink { get { return ""; } }
        public override string Description { get { return "選択したレイヤーのイメージのアルファ、または輝度、各チャンネルの値などからアルファを算出し、適用します。"; } }
        public override string Category { get { return "チャンネル"; } }
        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }
        public override void Initialize(Plugin.Interface.ILayer layer)
        {
            this.l = layer;
        }

        /// <summary>
        /// The effect has no inner data beyond its properties, so nothing is saved and
        /// LoadInnerData does nothing.
        /// </summary>
        public override object SaveInnerData() { return null; }

        public override void LoadInnerData(object data) {}

        public override Plugin.Interface.PropertyBase[] GetDefaultProperty()
        {
            // The layer code defaults to -1, which ProcessingImage treats as no matte. The matte
            // source defaults to index 1; its indices 0 to 5 are the switch cases below, and 0
            // means none.
            return new Plugin.Interface.PropertyBase[] { new NiVE2.Plugin.Property.LayerSelectableProperty("マットレイヤー", -1),
                                                       new NiVE2.Plugin.Property.SelectableProperty("マットに使用", 1, "なし", "アルファ", "ルミナンス", "赤", "緑", "青"),
                                                       new NiVE2.Plugin.Property.SelectableProperty("サイズが異なる場合", 0, "フィットさせる", "中心に合わせる"),
                                                       new Plugin.Property.BooleanProperty("反転", false)};
        }

        public override Plugin.Interface.PropertyEditControlBase[] GetControl()
        {
            // Controls share names with the properties; the layer picker is built over the layer's
            // own composition.
            return new Plugin.Interface.PropertyEditControlBase[] { new Plugin.Controls.LayerSelectablePropertyEditControl("マットレイヤー", l.Composition, true, false, true, false),
                                                                   new Plugin.Controls.SelectablePropertyEditControl("マットに使用"),
                                                                   new Plugin.Controls.SelectablePropertyEditControl("サイズが異なる場合"),
                                                                   new Plugin.Controls.BooleanPropertyEditControl("反転")};
        }

        public override NiVE2.Drawing.Roi CheckRoi(NiVE2.Drawing.Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase> property, double time)
        {
            // Returns the region as given, without enlarging it.
            return roi;
        }

        public override NiVE2.Drawing.NBitmap ProcessingImage(NiVE2.Drawing.NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase> property, NiVE2.Drawing.Roi roi, double time)
        {
            int id = ((NiVE2.Plugin.Property.LayerSelectableProperty)property["マットレイヤー"]).ItemCode;
            // With source index 0 or no layer chosen, the image is returned untouched and no matte
            // is fetched.
            if (((NiVE2.Plugin.Property.SelectableProperty)property["マットに使用"]).Selected <= 0 || id <= -1) return image;
            // ToWorldTime converts the layer-local time, so the matte layer is sampled at the same
            // moment.
            NiVE2.Drawing.NBitmap src = Util.GetSourceImage(l.Composition, id, l.ToWorldTime(time));
            // A null matte image also leaves the image untouched.
            if (src == null) return image;
            // The per-pixel loops index both buffers with one offset, so the matte must first be
            // brought to exactly the image's size.
            if (src.Width != image.Width || src.Height != image.Height)
            {
                NiVE2.Utils.Cache.CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                var t = new NiVE2.Drawing.NBitmap(image.Width, image.Height);
                NiVE2.Utils.Cache.CacheManager.Manager.AddWeakCache(t, t.DataSize);
                var g = new NiVE2.Drawing.Drawing2D.BlendableGraphics(t);
                // Choice 0 scales each axis separately: a 1000x1000 matte on a 1920x1080 image
                // gets scale 1.92 by 1.08. Otherwise the matte is drawn unscaled with its center
                // on the image's center, at (460, 40) for the same sizes.
                if (((NiVE2.Plugin.Property.SelectableProperty)property["サイズが異なる場合"]).Selected == 0)
                {
                    var m = new Drawing.Matrix3D();
                    m.Scale((float)image.Width / src.Width, (float)image.Height / src.Height);
                    g.Transform = m;
                    g.DrawImage(src, new PointF(0f, 0f));
                }
                else
                    g.DrawImage(src, new PointF((image.Width - src.Width) * 0.5f, (image.Height - src.Height) * 0.5f));
                // The fetched matte is disposed once redrawn, and src then refers to the resized
                // copy, so the final dispose releases whichever bitmap remains.
                src.Dispose();
                src = t;
            }
            // Both buffers are iw pixels wide at 4 bytes per pixel, so one offset p addresses the
            // same pixel in dst and mat.
            var dst = image.GetData();
            var mat = src.GetData();
            int x = roi.Interest.Left;
            int y = roi.Interest.Top;
            int right = roi.Interest.Right, bottom = roi.Interest.Bottom;
            int iw = image.Width;
            switch (((NiVE2.Plugin.Property.SelectableProperty)property["マットに使用"]).Selected)
            {
                // p points at the alpha byte, and 0.003921568 approximates 1/255. Alpha 200 with
                // matte alpha 128 gives 200 * 128 / 255 ≈ 100.4, rounded to 100. Inverted, 255 -
                // 128 = 127 gives about 99.6, also 100.
                case 1: //アルファ
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["反転"]).Boolean)
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * ((255 - mat[p]) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    else
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * (mat[p] * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    break;
                // p points at the pixel's first byte. The weights 0.114478, 0.586611 and 0.298912
                // fall on bytes 0, 1 and 2, which puts the bytes in blue, green, red, alpha order.
                // The weights sum to about 1, so a white matte keeps alpha 200 at 200 and a black
                // one brings it to 0.
                case 2: //ルミナンス
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["反転"]).Boolean)
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4;
                            while (w < right)
                            {
                                dst[p + 3] = Util.RoundToEvenByte(dst[p + 3] * ((255 - (mat[p] * 0.114478f + mat[p + 1] * 0.586611f + mat[p + 2] * 0.298912f)) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    else
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4;
                            while (w < right)
                            {
                                dst[p + 3] = Util.RoundToEvenByte(dst[p + 3] * ((mat[p] * 0.114478f + mat[p + 1] * 0.586611f + mat[p + 2] * 0.298912f) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    break;
                // p points at alpha, so p - 1, p - 2 and p - 3 in this case and the next two are
                // the red, green and blue bytes.
                case 3: //赤
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["反転"]).Boolean)
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * ((255 - mat[p - 1]) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    else
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * (mat[p - 1] * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    break;
                // Green uses p - 2.
                case 4: //緑
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["反転"]).Boolean)
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * ((255 - mat[p - 2]) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    else
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * (mat[p - 2] * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    break;
                // Blue uses p - 3.
                case 5: //青
                    if (((NiVE2.Plugin.Property.BooleanProperty)property["反転"]).Boolean)
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * ((255 - mat[p - 3]) * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    else
                        Parallel.For(y, bottom, (h) =>
                        {
                            int w = x, p = (h * iw + x) * 4 + 3;
                            while (w < right)
                            {
                                dst[p] = Util.RoundToEvenByte(dst[p] * (mat[p - 3] * 0.003921568f));
                                ++w;
                                p += 4;
                            }
                        });
                    break;
            }
            // Releases the matte or its resized copy; the processed image is changed in place and
            // returned.
            src.Dispose();
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, Plugin.Interface.PropertyBase>[] property, double time)
        {
            // Throws; the effect declares itself video-only.
            throw new NotImplementedException();
        }

        public override void Dispose() {}
    }
}
