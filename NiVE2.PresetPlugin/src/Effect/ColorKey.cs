/*
 * Keys out a colour: each pixel in the region of interest whose blue, green and red bytes all lie
 * within a tolerance of the key colour gets alpha zero, and other pixels are left as they are. The
 * colour and tolerance come from the two properties declared in GetDefaultProperty, looked up by
 * the same name strings in ProcessingImage. The bitmap is changed in place and returned.
 */
namespace NiVE2.PresetPlugin.Effect
{
	using System;
	using System.Drawing;
	using NiVE2.Drawing;
	using NiVE2.Utils;
	using NiVE2.Utils.Threading;
	using NiVE2.Plugin;
	using NiVE2.Plugin.Interface;
	using NiVE2.Plugin.Property;
	using NiVE2.Plugin.Controls;
	using NiVE2.PresetPlugin.Utils;
    public class ColorKey : EffectBase
	{
		public override string PluginName
		{
			get { return "カラーキー"; }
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
			get { return "指定した色と同じ色の部分を透明にします。"; }
		}

		public override string Category
		{
			get { return "キーイング"; }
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
			
		}

		public override object SaveInnerData()
		{
			return null;
		}

		public override void LoadInnerData(object data)
		{
		}
		
		
		
		/// <summary>
		/// The tolerance is entered on a 0 to 200 scale with default 0, so by default only an exact
		/// colour match is keyed.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new ColorProperty("キーカラー", Color.Blue),
				new NumberProperty("許容範囲", 0, 200, 0),
			};
		}


		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new ColorPropertyEditControl("キーカラー"),
				new NumberPropertyEditControl("許容範囲", 1, NumberPropertyEditControlType.Double)
			};
		}

		/// <summary>
		/// Keying reads no neighbouring pixels, so the region passes through unchanged.
		/// </summary>
		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}
	
		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			Color c = ((ColorProperty)property["キーカラー"]).Color;
			// Scales the 0 to 200 tolerance to byte units, rounding halves away from zero: 100
			// gives 127.5 and so 128, and 200 gives 255, which keys every pixel.
			int range = (int)Math.Round(((NumberProperty)property["許容範囲"]).DoubleValue * (0xff / 200d), 0, MidpointRounding.AwayFromZero);
			// The test below accepts each channel within the range on either side of the key
			// colour.
			int b = c.B;
			int g = c.G;
			int r = c.R;
			// Offsets are in bytes at four per pixel, so the interest X and the image width are
			// shifted left by two; the bytes read below are taken as blue, green, red, then alpha.
			int x = roi.InterestX << 2, y = roi.InterestY, width = roi.InterestWidth, height = roi.InterestHeight;
			int line = image.Width << 2;
			byte[] data = image.GetData();

			if(Parallel.CanMultiThreading){
				// Each row writes only its own bytes, so rows can run in parallel; the sequential
				// branch repeats the same loop.
				Parallel.For(0, height, h=>{
					int w = 0;
					int position = (h + y) * line + x;
					while(w < width){
						int nb = data[position] - b, ng = data[position + 1] - g, nr = data[position + 2] - r;

						if(nb >= -range && nb <= range && ng >= -range && ng <= range && nr >= -range && nr <= range){
							data[position + 3] = 0;
						}

						++w;
						position += 4;
					}
				});
			}else{
				for(int h = 0; h < height; ++h){
					int w = 0;
					int position = (h + y) * line + x;
					while(w < width){
						int nb = data[position] - b, ng = data[position + 1] - g, nr = data[position + 2] - r;

						if(nb >= -range && nb <= range && ng >= -range && ng <= range && nr >= -range && nr <= range){
							data[position + 3] = 0;
						}

						++w;
						position += 4;
					}
				}
			}

			return image;
		}

		public override Byte[] ProcessingAudio(Byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			throw new NotImplementedException();
		}


		public override void Dispose()
		{
			
		}
	}
}
