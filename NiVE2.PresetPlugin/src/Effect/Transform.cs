/*
 * Moves, scales and rotates a frame about an anchor point, redrawing it into the region of
 * interest. Default anchor and position come from the layer's bounds at time 0, so Initialize must
 * supply the layer before GetDefaultProperty is called. ProcessingImage copies the frame and
 * clears the destination region. It then draws the copy back through a matrix built from the
 * properties, with positions multiplied by the layer's resolution rate.
 */
using System;
using System.Linq;
using System.Drawing;

using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing.Drawing2D;

namespace NiVE2.PresetPlugin.Effect
{
    public class Transform : EffectBase {
        public override String PluginName { get { return "トランスフォーム"; } }

        public override String Author { get { return "taro"; } }
        public override String InfoLink { get { return ""; } }
        public override String Description { get { return "イメージを変形します。"; } }
        public override String Category { get { return "ディストーション"; } }

        public override bool IsAudioEffect { get { return false; } }
        public override bool IsVideoEffect { get { return true; } }

        private ILayer l;

        public override void Initialize(ILayer layer) {
            l = layer;
        }

        public override Object SaveInnerData() {
            return null;
        }

        public override void LoadInnerData(Object data) {
        }
        
        public override PropertyBase[] GetDefaultProperty() {
            // Bounds are divided by ResolutionRate so defaults are stored in full-resolution
            // units, with anchor and position both at the centre; ProcessingImage multiplies by
            // the rate again.
            var size = l.GetImageBounds(0);
            SizeF s = size.Size;
            s = new SizeF((float)(s.Width / l.ResolutionRate), (float)(s.Height / l.ResolutionRate));

            return new PropertyBase[] {
                new VertexProperty("アンカーポイント", new PointF(s.Width * 0.5f, s.Height * 0.5f), float.MaxValue, float.MinValue),
                new VertexProperty("位置", new PointF(s.Width * 0.5f, s.Height * 0.5f), float.MaxValue, float.MinValue),
                new VertexProperty("スケール", new SizeF(100, 100), float.MaxValue, float.MinValue),
                new RadianProperty("回転", 0),
                new BooleanProperty("補間", true),
                new BooleanProperty("縮小時にフィルタを掛ける", false)
            };
        }

        public override PropertyEditControlBase[] GetControl() {
            return new PropertyEditControlBase[] {
                new VertexPropertyEditControl("アンカーポイント", type: VertexPropertyEditControlType.PointFOrSizeF),
                new VertexPropertyEditControl("位置", type: VertexPropertyEditControlType.PointFOrSizeF),
                new VertexPropertyEditControl("スケール", type: VertexPropertyEditControlType.PointFOrSizeF),
                new RadianPropertyEditControl("回転"),
                new BooleanPropertyEditControl("補間"),
                new BooleanPropertyEditControl("縮小時にフィルタを掛ける")
            };
        }

        public override Roi CheckRoi(Roi roi, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, double time) {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase> property, Roi roi, double time) {
            var posAnchor = ((VertexProperty)property["アンカーポイント"]).PointFValue;
            var posPosition = ((VertexProperty)property["位置"]).PointFValue;
            var scale = ((VertexProperty)property["スケール"]).SizeFValue;
            var angle = ((RadianProperty)property["回転"]).Angle;

            // The copy is the drawing source because image itself is cleared and overwritten
            // below; it is registered with the weak cache and disposed once drawing is done.
            CacheManager.Manager.DemandTemporalMemory(image.DataSize);
            NBitmap src = image.Copy();
            CacheManager.Manager.AddWeakCache(src, src.DataSize);

            var mat = new Matrix3D();
            // Matrix steps in call order: shift by the anchor, scale, rotate, shift to the
            // position, each offset also adjusted by the region's image offset.
            mat.Translate((float)(-posAnchor.X * l.ResolutionRate) - roi.ImageX, (float)(-posAnchor.Y * l.ResolutionRate) - roi.ImageY);
            // Scale is a percentage, so 50 becomes 0.5; values at or below zero are clamped to
            // 1e-10, so negative values do not mirror and zero does not yield a singular matrix.
            mat.Scale(Util.Max(scale.Width * 0.01f, 1e-10f), Util.Max(scale.Height * 0.01f, 1e-10f));
            mat.Rotate((float)angle);
            mat.Translate((float)(posPosition.X * l.ResolutionRate) + roi.ImageX, (float)(posPosition.Y * l.ResolutionRate) + roi.ImageY);
            
            BlendableGraphics gra = new BlendableGraphics(image);
            gra.BlendMethod = 1; // Replace
            gra.Interpolation = ((BooleanProperty)property["補間"]).Boolean;

            // Only the region of interest is cleared to transparent and redrawn; pixels outside it
            // stay as they were.
            gra.Clip = roi.Interest;
            gra.Transform = mat;
            gra.Clear(Color.Transparent);

            // The filtered draw is used when the shrink-filter option is on; otherwise a plain
            // draw, with or without interpolation as set above.
            if (((BooleanProperty)property["縮小時にフィルタを掛ける"]).Boolean) {
                gra.FilteredDrawImage(src, new PointF());
            } else {
                gra.DrawImage(src, new PointF());
            }

            src.Dispose();

            return image;
        }


        public override void Dispose() {
        }
        

        /// <summary>
        /// Audio is not supported; this effect processes video only.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, NiVE2.Utils.ReadOnlyDictionary<String, PropertyBase>[] property, double time) {
            throw new NotSupportedException();
        }
    }
}
