/*
 * Applies a bilateral blur to the layer image, in place, inside the region of interest. The range
 * is scaled by the layer's ResolutionRate, so it stays proportional at reduced preview resolution.
 * The edge value is passed on unscaled, together with a fast-mode flag. A zero value for either
 * setting leaves the image unchanged.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Utils;
using NiVE2.Plugin;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Properties;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	public class BilateralBlur : EffectBase
	{
		#region 宣言
		/// <summary>
		/// Stored by Initialize, and read only for its ResolutionRate when processing.
		/// </summary>
		private ILayer l;
		#endregion
		#region プロパティ
		public override string PluginName
		{
			get { return "ブラー(バイラテラル)"; }
		}
		public override string Author
		{
			get { return "exampleuser"; }
		}
		public override string InfoLink
		{
			get { return ""; }
		}
		public override string Description
		{
			get { return "イメージにバイラテラルブラーを適用します。"; }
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
		#endregion
		#region  Member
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
			// Range and edge both accept 0 to 300. A value of 0 for either turns the blur off in
			// ProcessingImage.
			return new PropertyBase[] {
                new NumberProperty("範囲",1,300,0),
                new NumberProperty("輪郭",20,300,0),
                new BooleanProperty("高速モード",false),
            };
		}
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { 
				new NumberPropertyEditControl("範囲",1,NumberPropertyEditControlType.Double),
                new NumberPropertyEditControl("輪郭",1,NumberPropertyEditControlType.Double),
                new BooleanPropertyEditControl("高速モード"),
            };
		}
		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			// The blur is confined to roi.Interest, so the region is passed through unchanged.
			return roi;
		}
		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			// Only the range is multiplied by ResolutionRate. For example, a range of 10 at half
			// resolution becomes 5 pixels.
			float n = (float)((NumberProperty)property["範囲"]).SingleValue * (float)l.ResolutionRate;
            float t = (float)((NumberProperty)property["輪郭"]).SingleValue;
			if (n > 0 && t > 0){
                // Blur.BilateralBlur works on the given image directly, so that same instance is
                // returned.
                Blur.BilateralBlur(image, roi.Interest, n, t, ((BooleanProperty)property["高速モード"]).Boolean);
			}
            return image;
		}
        /// <summary>
        /// The effect is video-only, so audio processing is rejected.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time) { throw new NotSupportedException(); }
		public override void Dispose()
		{
		}
		#endregion
	}
}
