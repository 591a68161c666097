/*
 * A video effect that remaps the image between rectangular and polar coordinates. The amount is a
 * percentage turned into a 0 to 1 factor. Above zero, a new bitmap of the same size is allocated
 * and PolarDistortion writes into it from the source over the region of interest. The direction
 * comes from the conversion-type index, and interpolation from the boolean property. The source
 * bitmap is then disposed and the new one returned, so callers must use only the returned image.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.Utils.Cache;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class Polar : EffectBase
    {
        /// <summary>
        /// Assigned in Initialize.
        /// </summary>
        ILayer layer;
        public override string PluginName
        {
            get { return "極座標"; }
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
            get { return "イメージを直行座標から極座標、またはその逆に変換します。"; }
        }

        public override string Category
        {
            get { return "ディストーション"; }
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

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{
            new NumberProperty("変換完了",0, 100, 0),
                new SelectableProperty("変換の種類", 0, new string[]{ "極線から長方形へ", "長方形から極線へ"}),
                 new BooleanProperty("補間",true)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
            new NumberPropertyEditControl("変換完了",1.0,NumberPropertyEditControlType.Double),
            new SelectablePropertyEditControl("変換の種類"),
            new BooleanPropertyEditControl("補間")};
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // 変換完了 in percent to a factor, for example 25 becomes 0.25.
            double ad = ((NumberProperty)property["変換完了"]).DoubleValue * 0.01;
            if (ad > 0)
            {
                // Requests temporary memory the size of the image from the cache manager before
                // allocating the destination bitmap. The new bitmap is then registered with the
                // manager as a weak cache entry of its data size.
                CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                NBitmap bmp = new NBitmap(image.Width, image.Height);
                CacheManager.Manager.AddWeakCache(bmp, bmp.DataSize);
                // Index 0 (極線から長方形へ) calls ToRect and index 1 calls ToPolar.
                if (((SelectableProperty)property["変換の種類"]).Selected == 0)
                    PolarDistortion.ToRect(image, bmp, roi.Interest, ad, ((BooleanProperty)property["補間"]).Boolean);
                else
                    PolarDistortion.ToPolar(image, bmp, roi.Interest, ad, ((BooleanProperty)property["補間"]).Boolean);
                // The input is released here because a different bitmap is returned.
                image.Dispose();
                return bmp;
            }
            else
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
