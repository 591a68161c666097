/*
 * Applies a Gaussian blur to a video layer in place. ProcessingImage scales the "範囲" radius by the
 * layer's ResolutionRate and, if the result is positive, chooses one of three Blur routines by the
 * "ブラーの方向" index. It passes that routine the image, roi.Interest, the radius and the "高速モード" flag.
 * Initialize must be called first so the layer is available, and the same bitmap object is
 * returned.
 */
using System;
using NiVE2.Drawing;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class GaussianBlur : EffectBase
    {
        /// <summary>
        /// Stored by Initialize; ProcessingImage reads its ResolutionRate, so it must be set before
        /// any frame is processed.
        /// </summary>
        private ILayer layer;

        public override string PluginName
        {
            get { return "ブラー(ガウス)"; }
        }

        public override string Author
        {
            get { return "taro"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージにガウシアンブラーを適用します。"; }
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
        
        /// <summary>
        /// The option order of "ブラーの方向" fixes the indices switched on in ProcessingImage: 0 calls
        /// the two-way blur, 1 the horizontal one and 2 the vertical one, so reordering these
        /// strings changes which routine runs.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("範囲", 1.0, 300.0, 0.0),
                new SelectableProperty("ブラーの方向", 0, new[] { "垂直および水平", "水平", "垂直" }),
                new BooleanProperty("高速モード", false),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("範囲", 1.0, NumberPropertyEditControlType.Double),
                new SelectablePropertyEditControl("ブラーの方向"),
                new BooleanPropertyEditControl("高速モード"),
            };
        }

        /// <summary>
        /// The region of interest is returned unchanged; the blur routines are given roi.Interest
        /// as their area.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // The radius follows the render resolution, e.g. 10 at a ResolutionRate of 0.5 becomes
            // 5; a radius of zero or less skips the switch and leaves the image untouched.
            float r = ((NumberProperty)property["範囲"]).SingleValue * (float)layer.ResolutionRate;
            if (r > 0)
            {
                // An index other than 0, 1 or 2 matches no case, so the image is returned
                // unchanged.
                switch (((SelectableProperty)property["ブラーの方向"]).Selected)
                {
                    case 0:
                        Blur.GaussianBlur(image, roi.Interest, r, ((BooleanProperty)property["高速モード"]).Boolean);
                        break;

                    case 1:
                        Blur.HorizonalGaussianBlur(image, roi.Interest, r, ((BooleanProperty)property["高速モード"]).Boolean);
                        break;

                    case 2:
                        Blur.VerticalGaussianBlur(image, roi.Interest, r, ((BooleanProperty)property["高速モード"]).Boolean);
                        break;
                }
            }
            return image;
        }

        /// <summary>
        /// Video only, as IsAudioEffect reports false, so audio processing throws.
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
