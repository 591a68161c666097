/*
 * A video effect that blurs a single colour channel of the image inside the region of interest.
 * The host reads its three properties by name in ProcessingImage. The blur range is scaled by the
 * layer's resolution rate. The fast-mode flag then chooses between Blur.ChannelNormalBlur and
 * Blur.ChannelGaussianBlur. Initialize must run before any image is processed, because the stored
 * layer supplies that rate.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class ChannelBlur : EffectBase
    {
        /// <summary>
        /// Set by Initialize and read on every ProcessingImage call for ResolutionRate; it stays
        /// null until Initialize runs.
        /// </summary>
        ILayer layer;
        public override string PluginName
        {
            get { return "ブラー(チャンネル)"; }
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
            get { return "イメージのチャンネル別にブラーを適用します。"; }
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
        /// The names given here are the keys ProcessingImage and GetControl use, so renaming one
        /// means renaming all three places. The channel list order fixes the Selected index passed
        /// to the blur: 0 blue, 1 green, 2 red, 3 alpha.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{new NumberProperty("範囲",1.0,300.0,0.0),
                new SelectableProperty("チャンネル",0,new string[]{"青","緑","赤","アルファ"}),
                new BooleanProperty("高速モード",false)
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
            new NumberPropertyEditControl("範囲",1.0,NumberPropertyEditControlType.Double),
            new SelectablePropertyEditControl("チャンネル"),
            new BooleanPropertyEditControl("高速モード")};
        }

        /// <summary>
        /// Returns the region unchanged, so the blur works only within the requested area and does
        /// not widen it.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Range in composition pixels at the current preview resolution; for example, 10 at a
            // resolution rate of 0.5 gives a radius of 5.
            float r = ((NumberProperty)property["範囲"]).SingleValue * (float)layer.ResolutionRate;
            // A radius of zero or less leaves the image untouched.
            if (r > 0)
            {
                if (((BooleanProperty)property["高速モード"]).Boolean)
                {
                    Blur.ChannelNormalBlur(image, roi.Interest, r, ((SelectableProperty)property["チャンネル"]).Selected);
                }
                else
                    Blur.ChannelGaussianBlur(image, roi.Interest, r, ((SelectableProperty)property["チャンネル"]).Selected, false);

            }
            // The blur writes into the passed bitmap, so the same instance is returned.
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // IsAudioEffect is false, so audio processing is rejected outright.
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
