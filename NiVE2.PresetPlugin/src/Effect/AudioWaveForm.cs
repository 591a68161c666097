/*
 * Draws the audio of a chosen layer as a waveform onto this layer's image. GetDefaultProperty and
 * GetControl declare matching property names, which ProcessingImage later reads by the same
 * strings. ProcessingImage fetches a window of source audio at the current time and reduces it to
 * one 16-bit value per frame. It then downsamples those values and lays them out as points along
 * the start-to-end line. The points are drawn as bars, a polyline or dots on a temporary bitmap,
 * which is blended back onto the image inside the region of interest.
 */
using System;
using System.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils;
using NiVE2.Plugin;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Utils.Cache;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using NiVE2.PresetPlugin.Properties;
using NiVE2.PresetPlugin.Utils;
using System.Runtime.InteropServices;

namespace NiVE2.PresetPlugin.Effect
{
	[NiVE2.Plugin.Utils.UseLayer]
	public class AudioWaveForm : EffectBase
	{
		#region 宣言
		/// <summary>
		/// Set by Initialize and used for its composition, time conversion and ResolutionRate, so
		/// Initialize must run before the other members.
		/// </summary>
		private ILayer l;
		#endregion
		#region プロパティ
		public override string PluginName
		{
			get { return "オーディオウェーブフォーム"; }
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
			get { return "指定したレイヤーのオーディオを使用して波形を描画します。"; }
		}
		public override string Category
		{
			get { return "描画"; }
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
			// Image bounds are divided by ResolutionRate so that default points are in
			// full-resolution units; ProcessingImage multiplies them back. The start point
			// defaults to 10% of the width and the end point to 90%, both at mid-height.
			SizeF s = l.GetImageBounds(0).Size;
			s = new SizeF((float)(s.Width / l.ResolutionRate),(float)(s.Height / l.ResolutionRate));
			return new PropertyBase[] {
				new LayerSelectableProperty("オーディオレイヤー"),
				new VertexProperty("開始ポイント",new PointF(s.Width * 0.1f,s.Height * 0.5f),float.MaxValue,float.MinValue),
				new VertexProperty("終了ポイント",new PointF(s.Width - (s.Width * 0.1f),s.Height * 0.5f),float.MaxValue,float.MinValue),
				new NumberProperty("最大高さ",120,float.MaxValue,0),
				new NumberProperty("表示サンプル数",120,10000,2),
				new NumberProperty("オーディオのデュレーション",120,10000,0),
				new NumberProperty("オーディオのオフセット",0,10000,0),
				new NumberProperty("太さ",3,100,0),
				new ColorProperty("色",Color.FromArgb(0,255,0)),
				new SelectableProperty("ウェーブフォームオプション",0,
                    new string[]{
						"モノラル",
						"左",
						"右",
					}),
				new SelectableProperty("表示オプション",1,
                    new string[]{
						"デジタル",
						"アナログライン",
						"アナログドット",
					}),
			};
		}
		public override PropertyEditControlBase[] GetControl()
		{
			// Each control name must equal a property name from GetDefaultProperty, because the
			// values are looked up by these strings.
			return new PropertyEditControlBase[] { 
				new LayerSelectablePropertyEditControl("オーディオレイヤー",l.Composition, false, true, false, false),
				new VertexPropertyEditControl("開始ポイント",1,VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl("終了ポイント",1,VertexPropertyEditControlType.PointFOrSizeF),
				new NumberPropertyEditControl("最大高さ",1,NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("表示サンプル数",1,NumberPropertyEditControlType.Int),
				new NumberPropertyEditControl("オーディオのデュレーション",1,NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("オーディオのオフセット",1,NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("太さ",1,NumberPropertyEditControlType.Double),
				new ColorPropertyEditControl("色"),
				new SelectablePropertyEditControl("ウェーブフォームオプション"),
				new SelectablePropertyEditControl("表示オプション"),
			};
		}
		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			// The waveform is drawn only inside the incoming region, so the region is returned
			// unchanged.
			return roi;
		}
		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			byte[] a = null;
			// An item code of -1 skips the search; the audio then stays null and the image is
			// returned untouched.
			int layeritemcode = ((LayerSelectableProperty)property["オーディオレイヤー"]).ItemCode;
			if (layeritemcode != -1){
				ILayer[] layers = l.Composition.GetLayer();
				for(int i = 0;i < layers.Length;i++){
					// The match with the latest index wins, and only once the layer has started at
					// or before the current composition time.
					if (layeritemcode == layers[i].ItemCode && layers[i].Position <= l.ToWorldTime(time)){
						// This layer's time is mapped to world time and then to the source layer's
						// local time. Offset and duration are scaled by 0.001, so an offset of 120
						// adds 0.12.
						a = layers[i].GetSourceAudio(layers[i].ToLocalTime(l.ToWorldTime(time)) + (((NumberProperty)property["オーディオのオフセット"]).DoubleValue * 0.001),((NumberProperty)property["オーディオのデュレーション"]).DoubleValue * 0.001);
					}
				}
			}
			// Each frame takes 4 bytes, so more than 7 bytes means at least two frames. That
			// leaves at least two values to spread along the line.
			if (a != null && a.Length > 7){
				// One short is kept for every 4 bytes, so a.Length >> 1 is exactly the byte size
				// of the array allocated next.
				CacheManager.Manager.DemandTemporalMemory(a.Length >> 1);
				short[] max = new short[a.Length >> 2];
				CacheManager.Manager.AddWeakCache(max,max.Length * 2);
				switch (((SelectableProperty)property["ウェーブフォームオプション"]).Selected){
					case 1://left
					for(int i = 0,u = 0;i < a.Length;i += 4,u++){
						// Bytes are combined little-endian; for example 0x34 then 0x12 gives
						// 0x1234. The cast to short turns values of 0x8000 and above negative.
						max[u] = (short)((a[i + 1] << 8) + a[i]);
					}
					break;
					case 2://right
					// Starting at byte 2 reads the second 16-bit sample of each frame.
					for(int i = 2,u = 0;i < a.Length;i += 4,u++){
						max[u] = (short)((a[i + 1] << 8) + a[i]);
					}
					break;
					default://mono
					for(int i = 0,u = 0;i < a.Length;i += 4,u++){
						// Both channels are summed as int before halving, so the sum can't
						// overflow. For example, 30000 and 20000 give 25000.
						max[u] = (short)(((short)((a[i + 1] << 8) + a[i]) + (short)((a[i + 3] << 8) + a[i + 2])) / 2);
					}
					break;
				}
				max = Util.DownSampling(max,((NumberProperty)property["表示サンプル数"]).Int32Value);
				PointF startpoint = ((VertexProperty)property["開始ポイント"]).PointFValue;
				PointF endpoint = ((VertexProperty)property["終了ポイント"]).PointFValue;
				// The spacing is the start-to-end distance divided by the gaps between points. For
				// example, a distance of 500 with 101 values gives 5, or 2.5 at a ResolutionRate
				// of 0.5.
				float ex_plus = (float)Math.Sqrt(
				(endpoint.X - startpoint.X) * (endpoint.X - startpoint.X) +
				(endpoint.Y - startpoint.Y) * (endpoint.Y - startpoint.Y)) / (max.Length - 1) * (float)l.ResolutionRate;
				float ey_plus = ((NumberProperty)property["最大高さ"]).SingleValue * (float)l.ResolutionRate;
				CacheManager.Manager.DemandTemporalMemory(max.Length * Marshal.SizeOf(typeof(PointF)));
				PointF[] line = new PointF[max.Length];
				CacheManager.Manager.AddWeakCache(line,line.Length * Marshal.SizeOf(typeof(PointF)));
				for (int i = 0;i < max.Length;i++){
					// Points lie along the positive x axis, and y is the sample as a fraction of
					// short.MaxValue times the scaled maximum height. The matrix below turns this
					// axis onto the start-to-end line.
					line[i] = new PointF(i * ex_plus,max[i] / (float)short.MaxValue * ey_plus);
				}
				// The temporary cache is locked for the whole drawing and released in finally,
				// even if drawing throws.
				LockTemporalCache ltc = new LockTemporalCache(image.DataSize);
				ltc.Lock();
				try{
					using (Bitmap b = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb)) {
						using (Graphics g = Graphics.FromImage(b))
						using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
						using (Matrix mtrx = new Matrix())
						using (Region clipp = new Region(roi.Interest)) {
							g.PixelOffsetMode = PixelOffsetMode.HighQuality;
							g.SmoothingMode = SmoothingMode.HighQuality;
							g.Clip = clipp;
							// Rotation is applied first and translation appended after it. The x
							// axis therefore takes the start-to-end angle before being moved to
							// the scaled start point plus the image offset of the region.
							mtrx.Rotate((float)(Math.Atan2(endpoint.Y - startpoint.Y, endpoint.X - startpoint.X) / Math.PI * 180.0), MatrixOrder.Append);
							mtrx.Translate(startpoint.X * (float)l.ResolutionRate + roi.ImageX,startpoint.Y * (float)l.ResolutionRate + roi.ImageY,MatrixOrder.Append);
							g.Transform = mtrx;
							switch(((SelectableProperty)property["表示オプション"]).Selected){
								case 0:
									using(Pen p = new Pen(((ColorProperty)property["色"]).Color,((NumberProperty)property["太さ"]).SingleValue * (float)l.ResolutionRate)){
										for(int i = 0;i < line.Length;i++){
											PointF point = line[i];
											// A zero sample is nudged so the bar below is never
											// zero-length.
											if (point.Y == 0){
												point.Y = 0.00001f;
											}
											// Each bar is centred on the axis, spanning half the
											// value above it and half below.
											path.AddLine(point.X,point.Y * 0.5f,point.X,point.Y * -0.5f);
											// Starting a new figure keeps consecutive bars from
											// being joined into one line.
											path.StartFigure();
										}
										p.LineJoin = LineJoin.Round;
										p.StartCap = LineCap.Round;
										p.EndCap = LineCap.Round;
										g.DrawPath(p,path);
									}
								break;
								case 1:
									using(Pen p = new Pen(((ColorProperty)property["色"]).Color,((NumberProperty)property["太さ"]).SingleValue * (float)l.ResolutionRate)){
										path.AddLines(line);
										p.LineJoin = LineJoin.Round;
										g.DrawPath(p,path);
									}
								break;
								case 2:
									// r is the dot diameter, and rh shifts each ellipse back by
									// half of it so the dot is centred on its point.
									float r = ((NumberProperty)property["太さ"]).SingleValue * (float)l.ResolutionRate;
									float rh = r * -0.5f;
									using(SolidBrush bh = new SolidBrush(((ColorProperty)property["色"]).Color)){
										for(int i = 0;i < line.Length;i++){
											PointF point = line[i];
											path.AddEllipse(point.X + rh,point.Y + rh,r,r);
										}
										g.FillPath(bh,path);
									}
								break;
							}
						}
						CacheManager.Manager.DemandTemporalMemory(image.DataSize);
						NBitmap wf = new NBitmap(b);
						// wf is blended onto the original image with normal blending, clipped to
						// the region, at the origin. The region offset is already part of the
						// transform.
						CacheManager.Manager.AddWeakCache(wf,wf.DataSize);
						new BlendableGraphics(image){
							BlendMethod = 0 /* Normal */,
							Clip = roi.Interest,
							Interpolation = false
						}.DrawImage(wf, new PointF());
						wf.Dispose();
					}
				}finally{
					ltc.Unlock();
				}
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
