/*
 * Video-only effect that blurs the region of interest in one of three directions. Initialize
 * stores the layer, whose ResolutionRate later scales the range. GetDefaultProperty and GetControl
 * declare a numeric range and a direction choice under matching keys. ProcessingImage reads those
 * keys, picks a Blur helper and returns the image object it was given. CheckRoi passes the region
 * through unchanged, and no inner data is saved or loaded.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Drawing.Drawing2D;

namespace NiVE2.PresetPlugin.Effect
{
    public class NormalBlur : EffectBase
    {

        public override string PluginName
        {
            get { return "ブラー"; }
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
            get { return "イメージにブラーを適用します。"; }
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

        /// <summary>
        /// Layer kept by Initialize; ProcessingImage reads its ResolutionRate, so Initialize must
        /// run before any frame is processed.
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
            return new PropertyBase[] {
                new NumberProperty("範囲", 1, 500, 0),
                new SelectableProperty("ブラーの方向",0,"垂直および水平","水平","垂直"),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("範囲",1,NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("ブラーの方向"),
            };
        }

        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // The range is in full-resolution units and is scaled to the current render
            // resolution, e.g. a range of 10 at ResolutionRate 0.5 blurs by 5.
            var range = ((NumberProperty)property["範囲"]).SingleValue * (float)l.ResolutionRate;
            // A range of zero skips blurring and the image is returned untouched.
            if (range > 0)
            {
                // Selected indexes the three option labels in the order GetDefaultProperty lists
                // them; any other index leaves the image unchanged.
                switch (((SelectableProperty)property["ブラーの方向"]).Selected)
                {
                    case 0:
                        Blur.NormalBlur(image, roi.Interest, range);
                        break;
                    case 1:
                        Blur.HorizonalNormalBlur(image, roi.Interest, range);
                        break;
                    case 2:
                        Blur.VerticalNormalBlur(image, roi.Interest, range);
                        break;
                }
            }
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }

    }
}
