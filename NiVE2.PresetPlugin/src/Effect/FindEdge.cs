/*
 * Draws an edge image over a video layer's pixels. ProcessingImage turns the "不透明度" percentage
 * into a byte alpha and scales "太さ" by the stored layer's ResolutionRate. It then builds a
 * temporary bitmap, either from Edge.FindEdge or, when the scaled value is not positive, as a flat
 * white or black fill. That bitmap is composited onto the input inside the region of interest.
 * Initialize must run before ProcessingImage, because the layer field it sets is read there, and
 * the input bitmap is changed in place and returned.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.PresetPlugin.Effect
{
    public class FindEdge : EffectBase
    {
        /// <summary>
        /// Set by Initialize and read only in ProcessingImage, for its ResolutionRate; calling
        /// ProcessingImage before Initialize dereferences null.
        /// </summary>
        private ILayer layer;
        
        public override string PluginName
        {
            get { return "輪郭抽出"; }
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
            get { return "輪郭を抽出します。"; }
        }

        public override string Category
        {
            get { return "スタイライズ"; }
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

        /// <summary>
        /// Nothing beyond the properties is persisted, and LoadInnerData ignores whatever it is
        /// given.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// ProcessingImage looks these up by the same strings and casts them to these exact types,
        /// so a renamed key or changed property type here must be matched there and in GetControl.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                new NumberProperty("太さ", 1.0, 3.0, 0.0),
                new BooleanProperty("反転", false),
                new BooleanProperty("モノクロ", false),
                new BooleanProperty("補間", true),
                new NumberProperty("不透明度", 100.0, 100.0, 0.0),
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                new NumberPropertyEditControl("太さ", 0.1, NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("反転"),
                new BooleanPropertyEditControl("モノクロ"),
                new BooleanPropertyEditControl("補間"),
                new NumberPropertyEditControl("不透明度", 1.0, NumberPropertyEditControlType.Double),
            };
        }

        /// <summary>
        /// The region of interest is returned unchanged; the final draw in ProcessingImage is
        /// clipped to roi.Interest.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // The 0 to 100 percentage is scaled by 2.55 toward the byte alpha range, so 100 gives
            // about 255 and 50 about 127.5 before Util.RoundToEvenByte turns it into a byte; a
            // result of 0 skips all drawing and returns the input as it was.
            byte opacity = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
            if (opacity > 0)
            {
                // Thickness follows the render resolution, e.g. 2.0 at a ResolutionRate of 0.5
                // gives 1.0, which is what Edge.FindEdge receives.
                float thick = ((NumberProperty)property["太さ"]).SingleValue * (float)layer.ResolutionRate;
                NBitmap tmp = null;
                if (thick > 0)
                {
                    tmp = Edge.FindEdge(image,
                                        thick,
                                        ((BooleanProperty)property["反転"]).Boolean,
                                        ((BooleanProperty)property["モノクロ"]).Boolean,
                                        ((BooleanProperty)property["補間"]).Boolean,
                                        opacity,
                                        roi.Interest);
                }
                else
                {
                    // For a thickness of zero or less no edges are searched; a same-size bitmap is
                    // requested through the cache manager and registered as a weak cache entry
                    // before it is filled.
                    CacheManager.Manager.DemandTemporalMemory(image.DataSize);
                    tmp = new NBitmap(image.Width, image.Height);
                    CacheManager.Manager.AddWeakCache(tmp, tmp.DataSize);
                    // Only the interest rectangle is filled, white when "反転" is set and black
                    // otherwise, with the computed opacity as alpha; the last argument, tmp.Width
                    // << 2, is the row stride at four bytes per pixel.
                    if (((BooleanProperty)property["反転"]).Boolean)
                    {
                        Util.FillRect(tmp.GetData(),
                                        Color.FromArgb(opacity, Color.White).ToArgb(),
                                        roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, tmp.Width << 2);
                    }
                    else
                    {
                        Util.FillRect(tmp.GetData(),
                                        Color.FromArgb(opacity, Color.Black).ToArgb(),
                                        roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, tmp.Width << 2);
                    }
                }
                // The temporary bitmap is drawn at the origin with blend method 0 and no
                // interpolation, clipped to roi.Interest, so pixels outside the region keep their
                // input values; tmp is disposed once drawn.
                new BlendableGraphics(image) {BlendMethod = 0 /* Normal */, Clip = roi.Interest, Interpolation = false}.DrawImage(tmp, PointF.Empty);
                tmp.Dispose();
            }
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // Video only, as IsAudioEffect reports false, so audio processing throws.
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
