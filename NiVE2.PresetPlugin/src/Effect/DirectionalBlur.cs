/*
 * Applies a blur along a chosen angle to the image's region of interest, as a video-only effect.
 * Initialize keeps the layer, and ProcessingImage later uses its ResolutionRate to scale the blur
 * range, so Initialize has to run first. The property names set up in GetDefaultProperty are the
 * keys that GetControl and ProcessingImage use. No inner data is saved, and the region of interest
 * is passed through as it is.
 */
using System;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect {
    public class DirectionalBlur : EffectBase {
        /// <summary>
        /// Stays null until Initialize runs, and it is read only for its ResolutionRate.
        /// </summary>
        private ILayer layer;

        public override string PluginName {
            get { return "ブラー(方向)"; }
        }

        public override string Author {
            get { return "Sample Author"; }
        }

        public override string InfoLink {
            get { return ""; }
        }

        public override string Description {
            get { return "イメージに指定した方向にブラーを適用します。"; }
        }

        public override string Category {
            get { return "ブラー"; }
        }

        public override bool IsAudioEffect {
            get { return false; }
        }

        public override bool IsVideoEffect {
            get { return true; }
        }

        public override void Initialize(ILayer layer) {
            this.layer = layer;
        }

        public override object SaveInnerData() {
            return null;
        }

        public override void LoadInnerData(object data) { }

        /// <summary>
        /// These three names are the dictionary keys that ProcessingImage casts and reads, so
        /// renaming one means changing it here, in GetControl and in ProcessingImage.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty() {
            return new PropertyBase[] {
                new NumberProperty("範囲", 1, 500, 0),
                new RadianProperty("方向", 0, 0),
                new BooleanProperty("高速モード", false)
            };
        }

        public override PropertyEditControlBase[] GetControl() {
            return new PropertyEditControlBase[] {
                new NumberPropertyEditControl("範囲", 1, NumberPropertyEditControlType.Double), 
                new RadianPropertyEditControl("方向"), 
                new BooleanPropertyEditControl("高速モード")
            };
        }

        /// <summary>
        /// Returns the requested region as it is; the region is not widened to cover the blur's
        /// reach.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time) {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time) {
            // Scales the range to the layer's resolution, so a range of 10 at a ResolutionRate of
            // 0.5 becomes 5.
            float range = ((NumberProperty)property["範囲"]).SingleValue * (float)this.layer.ResolutionRate;
            // When the range is zero or less, the blur call is skipped and the image comes back as
            // it arrived.
            if(range > 0){
                Blur.DirectionalBlur(image, roi.Interest, range, (float)((RadianProperty)property["方向"]).Angle, ((BooleanProperty)property["高速モード"]).Boolean);
            }
            return image;
        }

        /// <summary>
        /// Audio is not handled, since IsAudioEffect is false.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) {
            throw new NotImplementedException();
        }

        public override void Dispose() { }
    }
}
