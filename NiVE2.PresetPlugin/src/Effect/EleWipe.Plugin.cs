/*
 * Applies a linear wipe by lowering the alpha of pixels in the region of interest by their
 * position along a direction set by the angle property. Progress 100 clears all alpha, 0 leaves
 * the image untouched, and in between, pixels past a moving edge are cleared, with a band of the
 * blur width fading alpha linearly. The layer stored by Initialize supplies the resolution scale,
 * so Initialize must run before ProcessingImage; the bitmap is changed in place and returned.
 */
namespace NiVE2.PresetPlugin.Effect
{
	using System;
	using System.Windows.Forms;
	using NiVE2.Utils;
	using NiVE2.Utils.Threading;
	using NiVE2.Plugin;
	using NiVE2.Plugin.Interface;
	using NiVE2.Plugin.Property;
	using NiVE2.Plugin.Controls;
	using NiVE2.Drawing;
	using NiVE2.PresetPlugin.Utils;

	/// <summary>
	/// リニアワイプエフェクト
	/// </summary>
	public class LinearWipe : EffectBase
	{
		/// <summary>
		/// Layer given to Initialize; read only for its ResolutionRate when sizing the blurred
		/// band.
		/// </summary>
		private ILayer l;

		public override string PluginName
		{
			get { return "リニアワイプ"; }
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
			get { return "指定された方向に直線的なワイプを適用します。"; }
		}

		public override string Category
		{
			get { return "トランジション"; }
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
			this.l = layer;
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
				new NumberProperty("変換終了", 0,100,0),
				new RadianProperty("ワイプ角度",0,90),
				new NumberProperty("境界をぼかす",0,double.MaxValue,0)
			};
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new NumberPropertyEditControl("変換終了", 1, NumberPropertyEditControlType.Double),
				new RadianPropertyEditControl("ワイプ角度"),
				new NumberPropertyEditControl("境界をぼかす", 1, NumberPropertyEditControlType.Double)
			};
		}


		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}
	
		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			float per = ((NumberProperty)property["変換終了"]).SingleValue * 0.01f;
			// width and height hold the right and bottom edges, so the loops run from the left and
			// top edges up to, but not including, these coordinates.
			int x = roi.Interest.Left, y = roi.Interest.Top, width = roi.Interest.Right, height = roi.Interest.Bottom;
			int imageWidth = image.Width;
			byte[] data = image.GetData();

			if(per == 1){
				if(Parallel.CanMultiThreading){
					Parallel.For(y, height, h=>{
						int w = x;
						int position = ((h * imageWidth + x) << 2) + 3;
						while(w < width){
							data[position] = 0;
							++w;
							position += 4;
						}
					});
				}else{
					for(int h = y; h < height; ++h){
						int w = x;
						int position = ((h * imageWidth + x) << 2) + 3;
						while(w < width){
							data[position] = 0;
							++w;
							position += 4;
						}
					}
				}
			}else if(0 < per){
				// Inverted so that as progress rises the edge moves to smaller wipe-axis values
				// and the cleared range beyond it grows.
				per = 1 - per;
				// Blur width scaled by the layer resolution, floored at 0.01 so that add = 1 /
				// zone stays finite when the blur is 0.
				float zone = Util.Max((float)(((NumberProperty)property["境界をぼかす"]).DoubleValue * l.ResolutionRate), .01f);
				float sin = (float)Math.Sin(((RadianProperty)property["ワイプ角度"]).Angle * Math.PI / 180);
				float cos = (float)Math.Cos(((RadianProperty)property["ワイプ角度"]).Angle * Math.PI / 180);
				// Span of the wipe axis: image height times the absolute cosine plus width times
				// the absolute sine, plus one blur width.
				float max = image.Height * Util.Abs(cos) + image.Width * Util.Abs(sin) + zone;
				
				// The band is zone wide and centred on max * per: with max 500, per 0.25 and zone
				// 10, it runs from 120 to 130.
				float tsp = zone * -.5f + max * per;
				float tep = zone * .5f + max * per;
				float add = 1 / zone;
				
				// The inverted matrix maps an image pixel into wipe space, where its Y is the
				// position along the wipe axis; Rotate gets the angle unchanged, while the sine
				// and cosine above convert it from degrees.
				Matrix3D matrix = new Matrix3D();
				matrix.Translate(-max * .5f, -max * .5f);
				matrix.Rotate((float)((RadianProperty)property["ワイプ角度"]).Angle);
				matrix.Translate(image.Width * .5f, image.Height * .5f);
				matrix.Invert();

				if(Parallel.CanMultiThreading){
					Parallel.For(y, height, h=>{
						int w = x;
						int position = ((h * imageWidth + x) << 2) + 3;
						while(w < width){
							float result = matrix.GetPoint(w, h).Y;
							if(tep < result){
								data[position] = 0;
							}else if(tsp < result){
								// Alpha falls linearly across the band by the factor (zone -
								// (result - tsp)) / zone, so with zone 10 and result 2.5 past tsp,
								// alpha 200 becomes 150.
								data[position] = Util.RoundToEvenByte(data[position] * (zone - (result - tsp)) * add);
							}
							++w;
							position += 4;
						}
					});
				}else{
					for(int h = y; h < height; ++h){
						int w = x;
						int position = ((h * imageWidth + x) << 2) + 3;
						while(w < width){
							float result = matrix.GetPoint(w, h).Y;
							if(tep < result){
								data[position] = 0;
							}else if(tsp < result){
								data[position] = Util.RoundToEvenByte(data[position] * (zone - (result - tsp)) * add);
							}
							++w;
							position += 4;
						}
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
