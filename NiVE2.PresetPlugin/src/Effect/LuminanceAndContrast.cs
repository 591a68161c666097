/*
 * Adjusts the brightness and contrast of the layer image in place, only inside the interest
 * rectangle. The two number settings are converted into the units
 * ImageColorCorrection.LuminanceAndContrast takes before it is called. No per-layer state is kept,
 * so Initialize, the inner-data methods and Dispose do nothing.
 */
using System;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.Drawing;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	public class LuminanceAndContrast : EffectBase
	{
		#region プロパティ
		public override string PluginName
		{
			get { return "輝度&コントラスト"; }
		}
		public override string Author
		{
			get { return "preset_author"; }
		}
		public override string InfoLink
		{
			get { return ""; }
		}
		public override string Description
		{
			get { return "イメージの輝度とコントラストを調整します。"; }
		}
		public override string Category
		{
			get { return "色調補正"; }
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
		#region メソッド
		public override void Initialize(ILayer layer)
		{
		}
		public override object SaveInnerData()
		{
			return null;
		}
		public override void LoadInnerData(object data)
		{
		}
		/// <summary>
		/// Keys must match the lookups in ProcessingImage, which casts both to NumberProperty.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new NumberProperty("輝度", 0, 100, -100),
				new NumberProperty("コントラスト", 0, 100, -100)
			};
		}
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new NumberPropertyEditControl("輝度", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("コントラスト", 1, NumberPropertyEditControlType.Double)
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			// A luminance setting of 40 gives roughly 102 before rounding to an int, while
			// contrast stays a double, so 40 becomes about 51.
			int luminance = Util.RoundToEvenInt32(((NumberProperty)property["輝度"]).DoubleValue * 2.55d);
			double contrast = ((NumberProperty)property["コントラスト"]).DoubleValue * 1.275d;

			// The correction writes into the given image within roi.Interest, and that same
			// instance is returned.
			ImageColorCorrection.LuminanceAndContrast(image, luminance, contrast, roi.Interest);
			return image;
		}
		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			throw new NotSupportedException();
		}
		public override void Dispose()
		{
		}
		#endregion
	}
}
