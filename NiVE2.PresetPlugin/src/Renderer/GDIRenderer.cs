/*
 * Composites a composition's layers onto one reusable 32-bit canvas with GDI+ and draws selection
 * overlays. Initialize must run first: it allocates the canvas at the composition size, registers
 * it in a locked cache entry, keeps the composition and creates the setting that holds the
 * background color and auto-rotation flag. Reinitialize reallocates the canvas when the
 * composition size changes. RenderingImage clears the canvas, draws each visible layer through its
 * 2D transform and, at reduced resolution, enlarges the result; RenderingBoundingBox draws outline
 * and anchor marks over a copy of a rendered image.
 */
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using System.Drawing;
using System.Drawing.Imaging;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using System.Threading;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Renderer {
	[ObsoletePlugin]
	public class GDIRenderer : RendererBase {
		/// <summary>
		/// Keys into the setting's property table; Initialize adds both with defaults (transparent
		/// black and false), and Setting and RenderingImage read them by these names.
		/// </summary>
		private readonly string propertyAutoRotation = "AutoRotation";
		private readonly string propertyColor = "Color";

		/// <summary>
		/// Composition-sized drawing surface reused by every RenderingImage call and replaced only
		/// when Reinitialize sees a size change.
		/// </summary>
		Bitmap canvas;
		RendererSetting st;
		IComposition comp;
		/// <summary>
		/// Owns the cache entry wrapping the canvas; Dispose releases it.
		/// </summary>
		CacheDataList cache;

		#region IRenderer メンバ
		/// <summary>
		/// プラグインごとに指定します。リストに表示されません。
		/// </summary>
		public override System.Drawing.Size MaxSize { get { return new Size(8000, 6000); } }

		/// <summary>
		/// プラグインごとに指定します。リストに表示されません。
		/// </summary>
		public override Size MinSize { get { return new Size(1, 1); } }

		/// <summary>
		/// プラグイン名を取得します。
		/// </summary>
		public override string PluginName { get { return "GDIレンダラ"; } }

		/// <summary>
		/// 製作者を取得します。
		/// </summary>
		public override string Author { get { return "sakura"; } }

		/// <summary>
		/// プラグインの情報へのURIを取得します。
		/// </summary>
		public override string InfoLink { get { return ""; } }

		/// <summary>
		/// プラグインの説明を取得します。
		/// </summary>
		public override string Description { get { return "GDI+を用いたレンダラです。"; } }

		/// <summary>
		/// 初期化します。
		/// </summary>
		/// <param name="composition">参照用のコンポジション。</param>
		public override void Initialize(IComposition composition) {
			Size size = composition.Size;
			cache = new CacheDataList();
			// Memory is requested before the width x height x 4 byte allocation, e.g. 1920x1080
			// needs 8,294,400 bytes.
			CacheManager.Manager.DemandTemporalMemory(size.Width * size.Height * 4);
			canvas = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
			CacheData data = new CacheData(new BitmapCacheData(canvas));
			data.LockData();
			cache.AddCache(data);

			comp = composition;
			st = new RendererSetting(typeof(GDIRenderer).FullName);
			st.Property.Add(propertyColor, Color.FromArgb(0, 0, 0, 0));
			st.Property.Add(propertyAutoRotation, false);
		}

		/// <summary>
		/// 再初期化します。
		/// </summary>
		public override void Reinitialize() {
			Size size = comp.Size;
			// Nothing is reallocated when the size is unchanged; otherwise the old entry is
			// cleared from the list before a canvas of the new size is allocated and registered as
			// in Initialize.
			if (size.Width != canvas.Width || size.Height != canvas.Height) {
				cache.ClearCache(true);
				CacheManager.Manager.DemandTemporalMemory(size.Width * size.Height * 4);
				canvas = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
				CacheData data = new CacheData(new BitmapCacheData(canvas));
				data.LockData();
				cache.AddCache(data);
			}
		}

		/// <summary>
		/// プラグインに固有のプロパティを取得します。
		/// </summary>
		/// <returns>固有プロパティ。</returns>
		public override PropertyBase[] GetDefaultProperty() {
			return new PropertyBase[0];
		}

		/// <summary>
		/// プラグインに固有のユーザーコントロールを取得します。
		/// </summary>
		/// <returns>固有コントロール。</returns>
		public override PropertyEditControlBase[] GetControl() {
			return new PropertyEditControlBase[0];
		}

		/// <summary>
		/// プラグインがサポートしている処理を取得します。
		/// </summary>
		/// <returns>サポートされている処理。</returns>
		public override LayerSwitch GetSupportSwitch() {
			// 3D and motion blur are not offered, and RenderingImage never reads motionProperty.
			return new LayerSwitch() { Enable3D = false, MotionBlur = false, HighRenderingQuality = true };
		}

		/// <summary>
		/// イメージを生成します。
		/// </summary>
		/// <param name="layer">イメージ化するレイヤーの配列。</param>
		/// <param name="time">コンポジション上での時間。</param>
		/// <param name="property">レイヤーの座標、回転などの情報。</param>
		/// <param name="motionProperty">モーションブラーで使用するレイヤーの座標、回転などの情報。</param>
		/// <returns>イメージ。</returns>
		public override NBitmap RenderingImage(ILayer[] layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] motionProperty) {
			using (Graphics g = Graphics.FromImage(canvas)) {
				// Settings are read once per frame, and the clear uses the configured background
				// color, transparent by default.
				bool autoRot = (bool)st.Property[propertyAutoRotation];
				g.Clear((Color)st.Property[propertyColor]);
				Matrix3D matrix = new Matrix3D();
				// Layers are drawn from the last index to the first, so layer 0 is painted last
				// and ends up on top.
				for (int n = layer.Length - 1; n > -1; n--) {
					if (layer[n].HaveVideo || layer[n].IsImage) {
						// Opacity is stored as a percentage, so 50 becomes 0.5; layers at 0 or
						// below are skipped without fetching their image.
						float opacity = ((NumberProperty)property[layer[n].ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
						if (opacity <= 0) continue;
						EffectedNBitmap eImage = comp.GetEffectedImage(layer[n], time, property[layer[n].ItemCode]);
						if (eImage == null || eImage.Image.Width <= 0 || eImage.Image.Height <= 0) continue;
						// Below full opacity, one byte per 4-byte pixel, starting at offset 3, is
						// multiplied in place in parallel: with opacity 0.5 a value of 200 becomes
						// 100.
						if (opacity < 1) {
							byte[] data = eImage.Image.GetData();
							Parallel.ForStep4(3, data.Length, n2 => {
								data[n2] = (byte)(data[n2] * opacity);
							});
						}

						// The transform starts at the layer's image bounds origin, divides by
						// ResolutionRate, applies the layer's 2D transform, then multiplies by
						// ResolutionRate again.
						RectangleF rect1 = layer[n].GetImageBounds(time);
						matrix.LoadIdentity();
						matrix.Translate(rect1.X, rect1.Y);
						matrix.Scale(1 / (float)comp.ResolutionRate, 1 / (float)comp.ResolutionRate);
						MatrixUtil.TransformLayer2D(layer[n], matrix, property);
						matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);

						// Only the 2D affine part of the 3D matrix is handed to GDI+.
						using (System.Drawing.Drawing2D.Matrix mat = new System.Drawing.Drawing2D.Matrix(matrix.M11, matrix.M21, matrix.M12, matrix.M22, matrix.M13, matrix.M23)) g.Transform = mat;

						// Layers with high rendering quality get bicubic interpolation; all others
						// get nearest-neighbour.
						if (layer[n].EnableHighRenderingQuality) {
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
							if (autoRot) matrix.Rotate(0.04f);
						} else g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

						CacheManager.Manager.DemandTemporalMemory(eImage.DataSize);
						using (Bitmap i = eImage.Image.ToBitmap()) {
							try {
								// The effected image is placed at its negated ROI position.
								g.DrawImage(i, new Point(-eImage.Roi.ImageX, -eImage.Roi.ImageY));
							} catch { }
						}
						// Each layer's effected image is disposed as soon as it has been drawn.
						eImage.Dispose();
					}
				}

				// At reduced resolution this pass redraws the canvas scaled by 1/ResolutionRate
				// (2x at 0.5) with nearest-neighbour. The clone gives a separate source to read
				// from while the canvas is cleared and redrawn, and the clear keeps the old pixels
				// from blending under the enlarged copy.
				if (comp.ResolutionRate != 1) {
					matrix.LoadIdentity();
					matrix.Scale(1 / (float)comp.ResolutionRate, 1 / (float)comp.ResolutionRate);
					using (var mat = new System.Drawing.Drawing2D.Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.M13, matrix.M23)) g.Transform = mat;
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
					LockTemporalCache lck = new LockTemporalCache(canvas.Width * canvas.Height * 4L);
					lck.Lock();
					using (Bitmap old = (Bitmap)canvas.Clone()) {
						g.Clear(Color.Transparent);
						g.DrawImage(old, new Point());
					}
					lck.Unlock();
				}
			}

			// The canvas stays with the renderer for the next call; the returned NBitmap is built
			// from it and registered as a weak cache entry.
			CacheManager.Manager.DemandTemporalMemory(canvas.Width * canvas.Height * 4L);
			NBitmap nb = new NBitmap(canvas);
			CacheManager.Manager.AddWeakCache(nb, nb.DataSize);
			return nb;
		}

		/// <summary>
		/// バウンディングボックスを表示したイメージを生成します。
		/// </summary>
		/// <param name="image">描画する画像。</param>
		/// <param name="selected">選択されているレイヤー。</param>
		/// <param name="time">コンポジション上での時間。</param>
		/// <param name="property">レイヤーの座標、回転などの情報。</param>
		/// <param name="color">バウンディングボックスの色。</param>
		/// <returns>バウンディングボックスが描画されたイメージ。</returns>
		public override NBitmap RenderingBoundingBox(NBitmap image, ILayer selected, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, Color color) {
			// Layers that are not video, image or special items get the input image back
			// unchanged.
			if (selected.HaveVideo || selected.IsImage || selected.IsSpecialItem) {
				LockTemporalCache lt = new LockTemporalCache(image.DataSize * 2);
				lt.Lock();
				NBitmap ret = null;
				using (Bitmap i = image.ToBitmap()) {
					using (Graphics g = Graphics.FromImage(i)) {
						using (Pen p = new Pen(color, 2)) {
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
							g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
							p.LineJoin = System.Drawing.Drawing2D.LineJoin.Miter;

							comp.GetActiveCamera(time);

							// Video and image layers get a closed 2-pixel outline through their
							// transformed corners plus a 1-pixel anchor mark, a 10-pixel circle
							// with a cross through it. Null objects get only the anchor mark, and
							// other special items are copied without drawing.
							if (selected.HaveVideo || selected.IsImage) {
								RectangleF rect = selected.GetImageBounds(selected.ToLocalTime(time));
								PointF[] points = GetBoundingBox2D(selected, rect, property);
								PointF anchor = GetAnchorPoint2D(selected, property);
								if (points != null && points.Length > 1) {
									using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath()) {
										path.AddLines(points);
										path.CloseFigure();
										try {
											g.DrawPath(p, path);
											p.Width = 1;
											g.DrawEllipse(p, anchor.X - 5, anchor.Y - 5, 10, 10);
											g.DrawLine(p, anchor.X - 5, anchor.Y, anchor.X + 5, anchor.Y);
											g.DrawLine(p, anchor.X, anchor.Y - 5, anchor.X, anchor.Y + 5);
										} catch { }
									}
								}
							} else if (selected.SpecialItemType == SpecialItemType.NullObject) {	//アンカー
								PointF anchor = GetAnchorPoint2D(selected, property);
								p.Width = 1;
								g.DrawEllipse(p, anchor.X - 5, anchor.Y - 5, 10, 10);
								g.DrawLine(p, anchor.X - 5, anchor.Y, anchor.X + 5, anchor.Y);
								g.DrawLine(p, anchor.X, anchor.Y - 5, anchor.X, anchor.Y + 5);
							}
						}
					}
					ret = new NBitmap(i);
				}
				lt.Unlock();
				CacheManager.Manager.AddWeakCache(ret, ret.DataSize);
				return ret;
			}
			return image;
		}

		/// <summary>
		/// 設定画面を表示します。
		/// </summary>
		/// <returns>設定を更新すればtrue、更新しなければfalse。</returns>
		public override bool Setting() {
			// The dialog works on copies of the values; the setting changes only when the user
			// confirms with OK, and the return value tells the caller whether it did.
			using (GDIRendererSettingWindow w = new GDIRendererSettingWindow()) {
				w.AutoRotation = (bool)st.Property[propertyAutoRotation];
				w.RenderBackColor = (Color)st.Property[propertyColor];
				if (w.ShowDialog() == DialogResult.OK) {
					this.st.Property[propertyAutoRotation] = w.AutoRotation;
					this.st.Property[propertyColor] = w.RenderBackColor;
					return true;
				} else {
					return false;
				}
			}
		}

		/// <summary>
		/// レンダラの設定を取得します。
		/// </summary>
		/// <returns>設定。</returns>
		public override RendererSetting GetSetting() {
			// Returns a clone rather than the live setting, while SetSetting stores the passed
			// object itself.
			return (RendererSetting)st.Clone();
		}

		/// <summary>
		/// レンダラの設定を復元します。
		/// </summary>
		/// <param name="setting">設定。</param>
		public override void SetSetting(RendererSetting setting) {
			st = setting;
		}

		/// <summary>
		/// プラグインで使用するすべてのリソースを解放します。
		/// </summary>
		public override void Dispose() {
			// The null check covers Dispose being called before Initialize.
			if (cache != null) cache.Dispose();
		}
		#endregion

		#region Util
		/// <summary>
		/// Maps the bounds through the same translate, 1/ResolutionRate scale and layer transform
		/// as RenderingImage. The five points run (0,0), (0,h), (w,h), (w,0) and back to (0,0), so
		/// the path is already closed.
		/// </summary>
		private PointF[] GetBoundingBox2D(ILayer selected, RectangleF rect, ReadOnlyDictionary<int, LayerPropertyContainer> property) {
			//平行移動
			Matrix3D m = new Matrix3D();
			m.Translate(rect.X, rect.Y);
			m.Scale(1 / (float)comp.ResolutionRate, 1 / (float)comp.ResolutionRate);
			MatrixUtil.TransformLayer2D(selected, m, property);
			return new PointF[]{
				m.GetPoint(0, 0),
				m.GetPoint(0, rect.Height),
				m.GetPoint(rect.Width, rect.Height),
				m.GetPoint(rect.Width, 0),
				m.GetPoint(0, 0),
			};
		}

		/// <summary>
		/// The anchor point property is mapped through the layer transform alone, with no bounds
		/// translation or resolution scale.
		/// </summary>
		private PointF GetAnchorPoint2D(ILayer selected, ReadOnlyDictionary<int, LayerPropertyContainer> property) {
			Matrix3D m = new Matrix3D();
			MatrixUtil.TransformLayer2D(selected, m, property);
			PointF anchor = ((VertexProperty)property[selected.ItemCode].LayerProperty["アンカーポイント"]).PointFValue;
			return m.GetPoint(anchor.X, anchor.Y);
		}
		#endregion
	}
}
