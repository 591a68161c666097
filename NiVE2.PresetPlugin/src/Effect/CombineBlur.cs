/*
 * Blurs a frame under the control of another layer's image, chosen in the settings, by passing
 * both images and a maximum blur to Blur.CombineBlur. ProcessingImage fetches that layer's image
 * at the matching composition time. When its size differs from the frame, the image is first
 * redrawn into a buffer of the frame's size, either stretched to fit or centred. The layer stored
 * by Initialize supplies the composition for both the edit control and the image lookup, so
 * Initialize must run before GetControl or ProcessingImage.
 */
using System;
using System.Windows.Forms;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    [UseLayer()]
    public class CombineBlur : EffectBase
    {
        public override string PluginName
        {
            get { return "ブラー(合成)"; }
        }

        public override string Author
        {
            get { return "Sample Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "選択したレイヤーの輝度を元にブラーを適用します。"; }
        }

        public override string Category
        {
            get { return "ブラー"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }
        public override bool IsVideoEffect
        {
            get { return true; }
        }

        private ILayer l;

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
            return;
        }

        /// <summary>
        /// Defaults: no layer chosen, maximum blur 3, fitting (index 0) when sizes differ, no
        /// inversion, fast mode off. The names must match the lookups in ProcessingImage.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                (PropertyBase)new LayerSelectableProperty("ブラーレイヤー"),
                (PropertyBase)new NumberProperty("最大ブラー", 3.0, 100.0, 0.0),
                (PropertyBase)new SelectableProperty("サイズが異なる場合",0,new string[]{"フィットさせる", "中心に合わせる"}),
                (PropertyBase)new BooleanProperty("反転", false),
                (PropertyBase)new BooleanProperty("高速モード", false)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            // Reads l.Composition, so Initialize must already have stored the layer.
            return new PropertyEditControlBase[]
            {
                (PropertyEditControlBase)new LayerSelectablePropertyEditControl("ブラーレイヤー",l.Composition,true,false,true,false),
                (PropertyEditControlBase)new NumberPropertyEditControl("最大ブラー", 1.0, NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new SelectablePropertyEditControl("サイズが異なる場合"),
                (PropertyEditControlBase)new BooleanPropertyEditControl("反転"),
                (PropertyEditControlBase)new BooleanPropertyEditControl("高速モード")
            };
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // An item code of −1 or less means no layer is selected; with that, or a maximum of 0
            // or less, the frame is returned untouched.
            int LaterItemCode = ((LayerSelectableProperty)property["ブラーレイヤー"]).ItemCode;
            float max = ((NumberProperty)property["最大ブラー"]).SingleValue;
            if (max > 0 && LaterItemCode > -1)
            {
                // Converts the layer's local time to world time so the source is sampled at the
                // same moment as this frame; a null result leaves the frame unchanged.
                NBitmap later = Utils.Util.GetSourceImage(l.Composition, LaterItemCode, l.ToWorldTime(time));
                if (later != null)
                {
                    if (later.Width != image.Width || later.Height != image.Height)
                    {
                        // Requests memory from the cache manager before allocating the frame-sized
                        // buffer, which is then registered as a weak cache entry.
                        NiVE2.Utils.Cache.CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                        NBitmap buffer = new NBitmap(image.Width, image.Height);
                        NiVE2.Utils.Cache.CacheManager.Manager.AddWeakCache(buffer, buffer.DataSize);
                        BlendableGraphics bg = new BlendableGraphics(buffer);

                        if (((SelectableProperty)property["サイズが異なる場合"]).Selected == 0)
                        {
                            Matrix3D matrix = new Matrix3D();
                            // Fit mode stretches each axis on its own, so a 960×540 source on a
                            // 1920×1080 frame scales by 2 and 2.
                            matrix.Scale((float)image.Width / (float)later.Width, (float)image.Height / (float)later.Height);
                            bg.Transform = matrix;
                            bg.DrawImage(later, new System.Drawing.PointF());
                        }
                        else
                        {
                            // Centre mode offsets by half the size difference, so (1920 − 960) / 2
                            // = 480 and (1080 − 540) / 2 = 270; a larger source gives negative
                            // offsets.
                            bg.DrawImage(later, new System.Drawing.PointF((image.Width - later.Width) / 2f, (image.Height - later.Height) / 2f));
                        }
                        // Releases the fetched image and lets the resized buffer take its place.
                        later.Dispose();
                        later = buffer;

                    }
                    // Passes the invert and fast-mode flags straight to Blur.CombineBlur along
                    // with the frame, the control image and roi.Interest; the frame itself is
                    // returned.
                    Utils.Blur.CombineBlur(image, later, roi.Interest, max, ((BooleanProperty)property["反転"]).Boolean, ((BooleanProperty)property["高速モード"]).Boolean);
                }
                return image;
            }

            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
