/*
 * Renders the layers of a composition at one point in time into an NBitmap, and draws selection
 * overlays for the editor. RenderingImage allocates a canvas sized by the composition's resolution
 * rate and hands it to RenderWireFlame or RenderImage, chosen by the stored rendering mode. Both
 * paths paint 2D layers straight onto the canvas through BlendableGraphics, with FrameBlender used
 * for motion blur. They queue 3D layers and lights into one ScanlineRenderer, which draws or
 * rasterizes once everything is added, and a reduced canvas is then scaled up into a full-size
 * bitmap. RenderingBoundingBox projects outlines, anchors and light glyphs with its own camera and
 * perspective matrices. Initialize has to run first, because it sets the composition, size and
 * settings fields that every other method reads.
 */
using System;
using System.Collections.Generic;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils;
using NiVE2.PresetPlugin.Utils;

using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;
using NiVE2.Plugin.Utils;

namespace NiVE2.PresetPlugin.Renderer
{
	/// <summary>
	/// Keeps the composition, its size and the renderer settings between calls; Initialize sets all
	/// three and Reinitialize refreshes only the size.
	/// </summary>
	public class StandardRenderer : RendererBase
	{
		/// <summary>
		/// Composition size at full resolution. The working canvas is this size times
		/// ResolutionRate, and the returned bitmap is this size whenever the rate is not 1.
		/// </summary>
		private System.Drawing.Size s = new System.Drawing.Size();
		/// <summary>
		/// Settings bag keyed by the four name strings below. Readers cast the boxed values
		/// straight to Color, bool, int and int, so each key must hold a value of that type.
		/// </summary>
		private RendererSetting st;
		private IComposition comp;

		/// <summary>
		/// Key for the filtering flag; when true, 2D drawing uses FilteredDrawImage instead of
		/// DrawImage.
		/// </summary>
		private readonly string propertyFiltering = "Filtering";
		private readonly string propertyColor = "Color";
		/// <summary>
		/// Key for the rendering mode: 1 selects the wire path, 0 also turns on image lighting in
		/// the scanline renderer, and other values render normally without lighting.
		/// </summary>
		private readonly string propertyRenderingMode = "RenderingMode";
		/// <summary>
		/// Key for the supersampling factor, applied to the scanline renderer only when
		/// ResolutionRate is exactly 1.
		/// </summary>
		private readonly string propertySuperSampling = "SuperSampling";
		/// <summary>
		/// Unit vector along −Z, used as the plane normal when polygons are clipped against the
		/// near plane in TransformVertex.
		/// </summary>
		private readonly Vertex nZ = new Vertex(0, 0, -1);

		#region RendererBase メンバ

		#region [プロパティ]名前

		public override string PluginName
		{
			get { return "標準レンダラ"; }
		}

		#endregion

		#region [プロパティ]作者

		public override string Author
		{
			get { return "Sample Author"; }
		}

		#endregion

		#region [プロパティ]情報へのリンク

		public override string InfoLink
		{
			get { return ""; }
		}

		#endregion

		#region [プロパティ]説明

		public override string Description
		{
			get { return @"ソフトウェアによる標準的なレンダラです。"; }
		}

		#endregion

		#region [プロパティ]画像の最大サイズ

		public override System.Drawing.Size MaxSize
		{
			get { return new System.Drawing.Size(8000, 6000); }
		}

		#endregion

		#region [プロパティ]画像の最小サイズ

		public override System.Drawing.Size MinSize
		{
			get { return new System.Drawing.Size(1, 1); }
		}

		#endregion

		#region [メソッド]レンダラを初期化する

		/// <summary>
		/// Stores the composition and its size, then builds a new settings object with defaults: a
		/// transparent black background, filtering off, mode 0 and supersampling 1. Any settings
		/// held before are replaced.
		/// </summary>
		public override void Initialize(IComposition composition)
		{
			s = composition.Size;
			comp = composition;

			st = new RendererSetting(typeof(StandardRenderer).FullName);
			st.Property.Add(propertyColor, System.Drawing.Color.FromArgb(0, 0, 0, 0));
			st.Property.Add(propertyFiltering, false);
			st.Property.Add(propertyRenderingMode, 0);
			st.Property.Add(propertySuperSampling, 1);
		}

		#endregion

		#region [メソッド]レンダラを初期化する2

		/// <summary>
		/// Picks up a changed composition size; the settings and the composition reference stay as
		/// they are.
		/// </summary>
		public override void Reinitialize()
		{
			s = comp.Size;
		}

		#endregion

		#region [メソッド]デフォルトのプロパティを取得

		/// <summary>
		/// Per-layer properties that this renderer adds. Their names are the same strings that
		/// Render3D and the motion-blur methods use to look values up in LayerProperty, so renaming
		/// one here breaks those lookups.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new SelectableProperty("ブレンド", 0, Util.BlendMode),
				new BooleanProperty("シャドウを落とす", true),
				new NumberProperty("ライトを透過", 0, 100, 0),
				new BooleanProperty("シャドウを受ける", false),
				new BooleanProperty("ライトを受ける", true)
			};
		}

		#endregion

		#region [メソッド]インターフェースを取得

		/// <summary>
		/// One edit control per default property, in the same order and under the same names, so
		/// each control binds to its property by name.
		/// </summary>
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new SelectablePropertyEditControl("ブレンド"),
				new BooleanPropertyEditControl("シャドウを落とす"),
				new NumberPropertyEditControl("ライトを透過", 1, NumberPropertyEditControlType.Double),
				new BooleanPropertyEditControl("シャドウを受ける"),
				new BooleanPropertyEditControl("ライトを受ける")
			};
		}

		#endregion

		#region [メソッド]サポートされている機能を取得

		public override NiVE2.Plugin.Utils.LayerSwitch GetSupportSwitch()
		{
			return new NiVE2.Plugin.Utils.LayerSwitch() { Enable3D = true, MotionBlur = true, HighRenderingQuality = true };
		}

		#endregion

		#region [メソッド]画像をレンダリングする

		public override NBitmap RenderingImage(ILayer[] layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] motionProperty)
		{
			// Reserves width × height × 4 bytes before the canvas is created. The first factor is
			// cast to long so the product cannot overflow int. Example: 1921×1080 at rate 0.5
			// gives Ceiling(960.5)=961 and 540, so 961×540×4 = 2,075,760 bytes.
			CacheManager.Manager.DemandTemporalMemory((long)(Util.Ceiling(s.Width * comp.ResolutionRate)) * Util.Ceiling(s.Height * comp.ResolutionRate) * 4);
			NBitmap canvas = new NBitmap(Util.Ceiling(s.Width * comp.ResolutionRate), Util.Ceiling(s.Height * comp.ResolutionRate));
			// The canvas is registered as a weak cache entry by its data size, so the cache
			// manager accounts for it.
			CacheManager.Manager.AddWeakCache(canvas, canvas.DataSize);
			int renderingMode = (int)st.Property[propertyRenderingMode];
			// Only mode 1 takes the wire path; every other value goes to full rendering.
			if (renderingMode == 1)
			{
				return RenderWireFlame(canvas, layer, time, property);
			}
			else
			{
				return RenderImage(canvas, layer, time, property, motionProperty);
			}
		}

		#endregion

		#region [メソッド]選択されたレイヤのバウンディングボックスを描画する

		/// <summary>
		/// Returns the input image itself when the selected layer has no video or image and is not
		/// a special item. Otherwise it returns a new bitmap that holds a copy of the image with
		/// the overlay drawn on it.
		/// </summary>
		public override NBitmap RenderingBoundingBox(NBitmap image, ILayer selected, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, System.Drawing.Color color)
		{
			if ((selected.HaveVideo || selected.IsImage) || selected.IsSpecialItem)
			{
				NBitmap result = null;
				// Locks room for two images' worth of data: the GDI+ bitmap made from the image
				// and the NBitmap built back from it.
				LockTemporalCache lockCache = new LockTemporalCache(image.DataSize * 2);
				try
				{
					lockCache.Lock();

					// The overlay is drawn with System.Drawing on a GDI+ copy so that it gets
					// antialiased lines and paths.
					using (System.Drawing.Bitmap b = image.ToBitmap())
					{
						using (System.Drawing.Graphics gc = System.Drawing.Graphics.FromImage(b))
						using (System.Drawing.Pen p = new System.Drawing.Pen(color, 2))
						{
							gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
							gc.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
							// Miter joins keep the corners of the outline sharp instead of
							// rounded.
							p.LineJoin = System.Drawing.Drawing2D.LineJoin.Miter;

							// May be null; the projection helpers then fall back to the
							// composition's default camera properties.
							ILayer camera = comp.GetActiveCamera(time);

							if (selected.HaveVideo || selected.IsImage)
							{
								// Image bounds are looked up at the layer's local time, not at
								// composition time.
								System.Drawing.RectangleF r = selected.GetImageBounds(selected.ToLocalTime(time));

								System.Drawing.PointF[] polygon = null;
								System.Drawing.PointF anchor = new System.Drawing.PointF();

								if (selected.Enable3D)
								{
									polygon = GetBoundingBox3D(selected, camera, r, property);
									anchor = GetAnchorPoint3D(selected, camera, property);
								}
								else
								{
									polygon = GetBoundingBox2D(selected, r, property);
									anchor = GetAnchorPoint2D(selected, property);
								}

								// GetBoundingBox3D returns null when the rectangle lies entirely
								// on the far side of the near plane, and a path needs at least two
								// points.
								if (polygon != null && polygon.Length > 1)
								{
									using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
									{
										path.AddLines(polygon);
										path.CloseFigure();
										// Exceptions from GDI+ drawing are caught and dropped, so
										// the result still holds whatever was drawn before the
										// failure.
										try
										{
											gc.DrawPath(p, path);
											// The outline uses a 2-pixel pen, and the anchor
											// marker, a 10-pixel circle with a cross through its
											// centre, uses a 1-pixel pen.
											p.Width = 1f;
											gc.DrawEllipse(p, anchor.X - 5, anchor.Y - 5, 10, 10);
											gc.DrawLine(p, anchor.X - 5, anchor.Y, anchor.X + 5, anchor.Y);
											gc.DrawLine(p, anchor.X, anchor.Y - 5, anchor.X, anchor.Y + 5);
										}
										catch
										{
										}
									}
								}
							}
							else if (selected.SpecialItemType == SpecialItemType.Camera)
							{
								// A camera layer gets only the anchor marker, projected in 3D or
								// 2D according to its own 3D switch.
								System.Drawing.PointF anchor = new System.Drawing.PointF();
								if (selected.Enable3D)
								{
									anchor = GetAnchorPoint3D(selected, camera, property);
								}
								else
								{
									anchor = GetAnchorPoint2D(selected, property);
								}

								p.Width = 1f;
								gc.DrawEllipse(p, anchor.X - 5, anchor.Y - 5, 10, 10);
								gc.DrawLine(p, anchor.X - 5, anchor.Y, anchor.X + 5, anchor.Y);
								gc.DrawLine(p, anchor.X, anchor.Y - 5, anchor.X, anchor.Y + 5);
							}
							else if(selected.SpecialItemType == SpecialItemType.Light)
							{
								// Each array from GetLightPoint becomes a polyline when it has two
								// or more points; a single point becomes the same circle-and-cross
								// marker used for anchors.
								using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding))
								{
									System.Drawing.PointF[][] polygon = GetLightPoint(selected, camera, property, time);
									foreach (System.Drawing.PointF[] p2 in polygon)
									{
										if (p2.Length > 1)
										{
											path.AddLines(p2);
										}
										else
										{
											System.Drawing.PointF t = p2[0];
											path.AddEllipse(t.X - 5, t.Y - 5, 10, 10);
											path.AddLine(t.X - 5, t.Y, t.X + 5, t.Y);
											path.AddLine(t.X, t.Y - 5, t.X, t.Y + 5);
										}
									}
									p.Width = 1f;
									gc.DrawPath(p, path);
								}
							}
						}
						// The NBitmap is built while the GDI+ bitmap is still alive, inside its
						// using block.
						result = new NBitmap(b);
					}
				}
				finally
				{
					// Released in finally, so the lock is freed even if conversion or drawing
					// throws.
					lockCache.Unlock();
				}
				CacheManager.Manager.AddWeakCache(result, result.DataSize);
				return result;
			}
			else
			{
				return image;
			}
		}

		#endregion

		#region [メソッド]設定ダイアログを開く

		/// <summary>
		/// Loads the four settings into the dialog and writes them back only when the dialog closes
		/// with OK. The return value tells the caller whether the settings may have changed.
		/// </summary>
		public override bool Setting()
		{
			using (StandardRendererSettingWindow settingWindow = new StandardRendererSettingWindow())
			{
				settingWindow.Filtering = (bool)st.Property[propertyFiltering];
				settingWindow.RenderBackColor = (System.Drawing.Color)st.Property[propertyColor];
				settingWindow.RenderingMode = (int)st.Property[propertyRenderingMode];
				settingWindow.SuperSampling = (int)st.Property[propertySuperSampling];
				if (settingWindow.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					st.Property[propertyFiltering] = settingWindow.Filtering;
					st.Property[propertyColor] = settingWindow.RenderBackColor;
					st.Property[propertyRenderingMode] = settingWindow.RenderingMode;
					st.Property[propertySuperSampling] = settingWindow.SuperSampling;
					return true;
				}
				return false;
			}
		}

		#endregion

		#region [メソッド]設定を取得

		public override RendererSetting GetSetting()
		{
			// Hands out the object returned by Clone rather than the live settings field.
			return (RendererSetting)st.Clone();
		}

		#endregion

		#region [メソッド]設定する

		/// <summary>
		/// Takes the given object as the live settings, then adds the rendering-mode and
		/// supersampling keys with defaults 0 and 1 when they are missing. This keeps the int casts
		/// in the render paths from failing on older settings.
		/// </summary>
		public override void SetSetting(RendererSetting setting)
		{
			st = setting;
			if (!st.Property.ContainsKey(propertyRenderingMode))
			{
				st.Property.Add(propertyRenderingMode, 0);
			}
			if (!st.Property.ContainsKey(propertySuperSampling))
			{
				st.Property.Add(propertySuperSampling, 1);
			}
		}

		#endregion

		#region [メソッド]開放処理

		public override void Dispose()
		{
			
		}

		#endregion

		#region プライベートメソッド

		#region ワイヤーフレーム

		/// <summary>
		/// Draws layer outlines instead of images. 2D layers are traced at once on the cleared
		/// canvas, while 3D layers are queued as untextured rectangles and traced together by
		/// DrawWireFlame with the same dark red pen.
		/// </summary>
		private NBitmap RenderWireFlame(NBitmap canvas, ILayer[] layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			NiVE2.Drawing.Drawing2D.BlendableGraphics g = new NiVE2.Drawing.Drawing2D.BlendableGraphics(canvas);
			bool filter = (bool)st.Property[propertyFiltering];
			g.Clear((System.Drawing.Color)st.Property[propertyColor]);
			// Clip rectangle covering the whole canvas; it keeps Util.DrawLine inside the bitmap.
			System.Drawing.Rectangle clip = new System.Drawing.Rectangle(0, 0, canvas.Width, canvas.Height);

			bool r3d = false;

			ColorPenBase pen = new SolidPen(System.Drawing.Color.DarkRed);

			// First pass: draws the 2D outlines and only records whether any enabled 3D layer
			// exists, so the camera setup below is skipped when there are none.
			for (int i = 0; i < layer.Length; i++)
			{
				if (layer[i].EnableVideo)
				{
					if (layer[i].HaveVideo || layer[i].IsImage)
					{
						if (!layer[i].Enable3D)
						{
							Render2DWireFlame(canvas, layer[i], time, property, clip, pen);
						}
						else
						{
							r3d = true;
						}
					}
				}
			}

			if (r3d)
			{
				ILayer camera = comp.GetActiveCamera(time);
				ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;

				// Uses comp.Size read at this moment, not the cached field s.
				System.Drawing.Size size = comp.Size;

				Matrix4D cameraMatrix = new Matrix4D();
				if (camera != null)
				{
					cameraProperty = property[camera.ItemCode].LayerProperty;

					// Builds the transform of the camera's parent chain and inverts it, then
					// passes it with the camera's parent matrix into CreateCameraMatrix.
					Matrix4D rootMatrix = new Matrix4D();
					MatrixUtil.TransformLayer3D(camera.ParentLayer, rootMatrix, size.Width, property);
					rootMatrix.Invert();
					cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, rootMatrix, camera.GetParentMatrix3D()));
				}
				else
				{
					cameraProperty = comp.GetDefaultCameraProperty();
					cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, null));
				}

				// Perspective projection: the field of view comes from the camera's "ズーム" value,
				// the aspect ratio is width/height, the far plane is double.MaxValue and the near
				// plane is NearZ.
				Matrix4D worldMatrix = MatrixUtil.Perspective(comp.GetFieldOfView(((NumberProperty)cameraProperty["ズーム"]).DoubleValue, true), (double)size.Width / size.Height, double.MaxValue, ScanlineRenderingObject.NearZ);
				// For a reduced canvas the projection is scaled by the rate and shifted by (rate −
				// 1) on X and Y. For example, at rate 0.5 each shift is (−1920 + 960) / 1920 =
				// −0.5.
				worldMatrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);
				worldMatrix.Translate(((-size.Width) + (size.Width * comp.ResolutionRate)) / size.Width, ((-size.Height) + (size.Height * comp.ResolutionRate)) / size.Height, 0);

				ScanlineRenderer sr = new ScanlineRenderer(canvas, worldMatrix);
				// 3D layers are queued from the last index to the first, the same order
				// RenderImage uses.
				for (int i = layer.Length - 1; i > -1; i--)
				{
					if (layer[i].EnableVideo)
					{
						if (layer[i].HaveVideo || layer[i].IsImage)
						{
							if (layer[i].Enable3D)
							{
								// Each layer receives its own copy of the camera matrix.
								Render3DWireFlame(layer[i], time, property, size.Width, sr, cameraMatrix.Copy());
							}
						}
					}
				}

				// Clips drawing to the reduced canvas area, e.g. 960×540 for 1920×1080 at rate
				// 0.5.
				sr.Clip = new System.Drawing.Rectangle(0, 0, (int)(size.Width * comp.ResolutionRate), (int)(size.Height * comp.ResolutionRate));
				sr.DrawWireFlame(pen);
			}

			CacheManager.Manager.DemandTemporalMemory(canvas.DataSize);
			NBitmap result = null;
			// For a reduced canvas the wire image is drawn scaled by 1/rate into a full-size
			// bitmap, with interpolation off and blend method 1. Example: at rate 0.5 the scale is
			// 2, so a 960-pixel-wide canvas fills 1920 pixels. At rate 1 a copy of the canvas is
			// returned instead.
			if (comp.ResolutionRate != 1)
			{
				result = new NBitmap(s.Width, s.Height);
				CacheManager.Manager.AddWeakCache(result, result.DataSize);
				g = new BlendableGraphics(result);
				Matrix3D scale = new Matrix3D();
				scale.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
				g.Clip = new System.Drawing.Rectangle(0, 0, s.Width, s.Height);
				g.Interpolation = false;
				g.BlendMethod = 1;
				g.Transform = scale;
				g.DrawImage(canvas, new System.Drawing.PointF());
			}
			else
			{
				result = canvas.Copy();
				CacheManager.Manager.AddWeakCache(result, result.DataSize);
			}
			return result;
		}

		#endregion

		#region 通常レンダリング

		/// <summary>
		/// Full rendering. 2D layers are painted in place, then lights and 3D layers are queued
		/// into a ScanlineRenderer and rasterized onto the same canvas, which is finally scaled up
		/// when the resolution rate is below full.
		/// </summary>
		private NBitmap RenderImage(NBitmap canvas, ILayer[] layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] motionProperty)
		{
			NiVE2.Drawing.Drawing2D.BlendableGraphics g = new NiVE2.Drawing.Drawing2D.BlendableGraphics(canvas);
			bool filter = (bool)st.Property[propertyFiltering];
			g.Clear((System.Drawing.Color)st.Property[propertyColor]);

			int sample = comp.MotionBlurSampling;

			// Locks cache room of nine canvases for the whole render; it is unlocked just before
			// the result is returned.
			LockTemporalCache lockCache = new LockTemporalCache(canvas.DataSize * 9);
			lockCache.Lock();

			// The FrameBlender draws through g and is reused by every 2D motion-blurred layer;
			// RenderMotionBlur2D clears it at the start of each layer.
			FrameBlender fb = new FrameBlender(g);

			bool r3d = false;

			// Iterates from the last index down to 0, so layer 0 is painted last and ends up on
			// top of the other 2D layers.
			for (int i = layer.Length - 1; i > -1; i--)
			{
				if (layer[i].EnableVideo)
				{
					if (layer[i].HaveVideo || layer[i].IsImage)
					{
						if (!layer[i].Enable3D)
						{
							// Motion blur applies only when both the composition and the layer
							// have it enabled.
							if (comp.EnableMotionBlur && layer[i].EnableMotionBlur)
							{
								RenderMotionBlur2D(layer[i], time, sample, motionProperty, g, fb, filter);
							}
							else
							{
								Render2D(layer[i], time, property, g, filter);
							}
						}
						else
						{
							r3d = true;
						}
					}
				}
			}

			if (r3d)
			{
				ILayer camera = comp.GetActiveCamera(time);
				ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;

				Matrix4D cameraMatrix = new Matrix4D();
				Matrix4D[] blurMatrix = null;
				if (camera != null)
				{
					cameraProperty = property[camera.ItemCode].LayerProperty;

					Matrix4D rootMatrix = new Matrix4D();
					MatrixUtil.TransformLayer3D(camera.ParentLayer, rootMatrix, s.Width, property);
					rootMatrix.Invert();
					cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, s.Width, rootMatrix, camera.GetParentMatrix3D()));
				}
				else
				{
					cameraProperty = comp.GetDefaultCameraProperty();
					cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, s.Width, null));
				}
				// One camera matrix per motion-blur sample. The active camera is looked up again
				// at each sample time, so samples may use different cameras or the default camera.
				if (motionProperty != null)
				{
					blurMatrix = new Matrix4D[sample];
					for (int i = 0; i < sample; i++)
					{
						blurMatrix[i] = new Matrix4D();
						ILayer motionCamera = comp.GetActiveCamera(comp.GetSampleTime(time, i));
						if (motionCamera != null)
						{
							// Per-sample camera properties come from motionProperty[i], matching
							// the sample index i.
							ReadOnlyDictionary<string, PropertyBase> motionCameraProperty = motionProperty[i][motionCamera.ItemCode].LayerProperty;

							Matrix4D rootMatrix = new Matrix4D();
							MatrixUtil.TransformLayer3D(motionCamera.ParentLayer, rootMatrix, s.Width, motionProperty[i]);
							rootMatrix.Invert();
							blurMatrix[i].Multiple(MatrixUtil.CreateCameraMatrix(motionCameraProperty, s.Width, rootMatrix, motionCamera.GetParentMatrix3D()));
						}
						else
						{
							ReadOnlyDictionary<string, PropertyBase> motionCameraProperty = comp.GetDefaultCameraProperty();
							blurMatrix[i].Multiple(MatrixUtil.CreateCameraMatrix(motionCameraProperty, s.Width, null));
						}
					}
				}
				else
				{
					blurMatrix = new Matrix4D[0];
				}

				// The projection is built from the field s and the current camera's zoom; the
				// per-sample blur matrices share this projection.
				Matrix4D worldMatrix = MatrixUtil.Perspective(comp.GetFieldOfView(((NumberProperty)cameraProperty["ズーム"]).DoubleValue, true), (double)s.Width / s.Height, double.MaxValue, ScanlineRenderingObject.NearZ);
				ScanlineRenderer sr = new ScanlineRenderer(canvas, worldMatrix);
				// Image lighting is on only in mode 0, and Render3D uses this flag to decide
				// whether rectangles are kept or removed.
				sr.ApplyImageLighting = (int)st.Property[propertyRenderingMode] == 0;
				sr.FrameSample = sample;
				// Supersampling is used only at full resolution, because a reduced canvas is
				// already scaled afterwards.
				if (comp.ResolutionRate == 1)
				{
					sr.SuperSample = (int)st.Property[propertySuperSampling];
				}

				// Lightの適用
				for (int i = 0; i < layer.Length; i++)
				{
					// Adds every enabled light that is active at this time. Lights are added
					// before any 3D layer, so all rectangles queued later are lit by them.
					if (layer[i].EnableVideo && layer[i].SpecialItemType == SpecialItemType.Light && layer[i].IsActive(time))
					{
						ReadOnlyDictionary<string, PropertyBase> lightProperty = layer[i].GetLightProperty(layer[i].ToLocalTime(time));
						ReadOnlyDictionary<string, PropertyBase> lightContainer = property[layer[i].ItemCode].LayerProperty;

						// Light placement: the inverted parent-chain transform goes into
						// CreateCameraMatrix with the light's own properties, and that result is
						// inverted and multiplied by the camera matrix, giving the light's frame
						// in camera space.
						Matrix4D lightWorld = new Matrix4D();
						if (layer[i].ParentLayer != null)
						{
							MatrixUtil.TransformLayer3D(layer[i].ParentLayer, lightWorld, s.Width, property);
							lightWorld.Invert();
						}
						lightWorld = MatrixUtil.CreateCameraMatrix(lightContainer, s.Width, lightWorld, layer[i].GetParentMatrix3D());
						lightWorld.Invert();
						lightWorld.Multiple(cameraMatrix);

						// The Add*Light calls below place the light in the space set by Model, so
						// Model must be set first.
						sr.Model = lightWorld;
						// Light type 0 is directional and 1 is spot, both aimed along −Z from the
						// origin of the light frame. Type 2 is a point light, and every other
						// value becomes ambient. Strengths and cone blur are percentages scaled by
						// 0.01.
						switch (((SelectableProperty)lightProperty["種類"]).Selected)
						{
							case 0:
								sr.AddDirectionalLight(new Vertex(), new Vertex(0, 0, -1), ((NumberProperty)lightProperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightProperty["カラー"]).Color, ((BooleanProperty)lightProperty["シャドウを落とす"]).Boolean);
								break;
							case 1:
								sr.AddSpotLight(new Vertex(), new Vertex(0, 0, -1), ((NumberProperty)lightProperty["円錐頂角"]).SingleValue, ((NumberProperty)lightProperty["円錐ぼかし"]).SingleValue * 0.01f, ((NumberProperty)lightProperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightProperty["カラー"]).Color, ((BooleanProperty)lightProperty["シャドウを落とす"]).Boolean);
								break;
							case 2:
								sr.AddPointLight(new Vertex(), ((NumberProperty)lightProperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightProperty["カラー"]).Color, ((BooleanProperty)lightProperty["シャドウを落とす"]).Boolean);
								break;
							default:
								sr.AddAmbientLight(((NumberProperty)lightProperty["強度"]).SingleValue * 0.01f, ((ColorProperty)lightProperty["カラー"]).Color);
								break;
						}
					}
				}

				// 3D layers are queued in the same back-to-front index order as the 2D pass.
				// Motion-blurred layers get copies of all per-sample camera matrices, and the
				// others get one copy of the current camera matrix.
				for (int i = layer.Length - 1; i > -1; i--)
				{
					if (layer[i].EnableVideo)
					{
						if (layer[i].HaveVideo || layer[i].IsImage)
						{
							if (layer[i].Enable3D)
							{
								if (comp.EnableMotionBlur && layer[i].EnableMotionBlur)
								{
									RenderMotionBlur3D(layer[i], time, sample, property, motionProperty, canvas.Width, s.Width, sr, Array.ConvertAll<Matrix4D, Matrix4D>(blurMatrix, delegate(Matrix4D x) { return x.Copy(); }));
								}
								else
								{
									Render3D(layer[i], time, property, canvas.Width, s.Width, sr, cameraMatrix.Copy());
								}
							}
						}
					}
				}

				// Everything queued is rasterized in one pass, clipped to the reduced canvas area.
				sr.Clip = new System.Drawing.Rectangle(0, 0, (int)(s.Width * comp.ResolutionRate), (int)(s.Height * comp.ResolutionRate));
				sr.Rasterize();
			}

			NBitmap result = canvas;
			// At full resolution the canvas itself is returned. Otherwise it is drawn at 1/rate
			// scale into a new bitmap of size s and then disposed.
			if (comp.ResolutionRate != 1)
			{
				// Demands s.Width × s.Height × 4 bytes, e.g. 1920×1080×4 = 8,294,400. This product
				// is computed as an int.
				CacheManager.Manager.DemandTemporalMemory(s.Width * s.Height * 4);
				result = new NBitmap(s.Width, s.Height);
				CacheManager.Manager.AddWeakCache(result, result.DataSize);
				g = new BlendableGraphics(result);
				Matrix3D scale = new Matrix3D();
				scale.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
				g.Interpolation = false;
				g.BlendMethod = 1;
				g.Transform = scale;
				g.DrawImage(canvas, new System.Drawing.PointF());
				canvas.Dispose();
			}

			fb = null;
			g = null;
			lockCache.Unlock();
			return result;
		}

		#endregion

		#region 2Dレイヤの描画

		/// <summary>
		/// Draws one 2D layer without blur. Opacity is stored as a percentage; 0 or less skips the
		/// layer, and below 100 the effected image is faded before drawing.
		/// </summary>
		private void Render2D(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, NiVE2.Drawing.Drawing2D.BlendableGraphics g, bool filter)
		{
			float opacity = ((NumberProperty)property[layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
			if (opacity > 0)
			{
				using (EffectedNBitmap b = comp.GetEffectedImage(layer, time, property[layer.ItemCode]))
				{
					if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
					{
						// ForStep4 starting at 3 visits the fourth byte of each 4-byte pixel and
						// multiplies it by the opacity, e.g. 200 at 50% becomes 100.
						if (opacity < 1f)
						{
							byte[] data = b.Image.GetData();
							Parallel.ForStep4(3, data.Length, delegate(int n)
							{
								data[n] = (byte)(data[n] * opacity);
							});
						}

						// Moves to the image bounds origin, scales down by 1/rate, applies the
						// layer's 2D transform and scales back up by rate. This lets the layer
						// transform act in full-resolution units while the drawing lands on the
						// reduced canvas.
						Matrix3D matrix = new Matrix3D();
						System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(time));
						matrix.Translate(r.X, r.Y);
						matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
						MatrixUtil.TransformLayer2D(layer, matrix, property);
						matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);
						g.Transform = matrix;
						if (layer.EnableHighRenderingQuality)
						{
							g.Interpolation = true;
						}
						else
						{
							g.Interpolation = false;
						}
						// The blend method is the index chosen in the layer's "ブレンド" property.
						g.BlendMethod = ((SelectableProperty)property[layer.ItemCode].LayerProperty["ブレンド"]).Selected;
						if (filter)
						{
							// The offset by −ImageX and −ImageY places the ROI image so that its
							// pixels land where the uncropped image would have been.
							g.FilteredDrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY));
						}
						else
						{
							g.DrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY));
						}
					}
				}
			}
		}

		#endregion

		#region 3Dレイヤの描画

		/// <summary>
		/// Queues one 3D layer as a textured rectangle. The size covers both the image extent and
		/// the interest extent, and every length is divided by the canvas width so that the scene
		/// works in width-normalized units.
		/// </summary>
		private void Render3D(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, double canvasWidth, double compWidth, ScanlineRenderer sr, Matrix4D cameraMatrix)
		{
			float opacity = ((NumberProperty)property[layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
			if (opacity > 0)
			{
				Roi roi = comp.GetRoi(layer, time, property[layer.ItemCode]);
				if (roi != null)
				{
					System.Drawing.Size size = new System.Drawing.Size(Util.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Util.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));
					Matrix4D model = new Matrix4D();
					System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(time));
					// Same transform chain as the 2D path: first the image bounds offset, then the
					// ROI offset, then the layer's 3D transform and the camera.
					model.Translate(r.X / canvasWidth, r.Y / canvasWidth, 0);
					model.Translate(-roi.ImageX / canvasWidth, -roi.ImageY / canvasWidth, 0);
					MatrixUtil.TransformLayer3D(layer, model, compWidth, property);
					model.Multiple(cameraMatrix);
					sr.Model = model;
					sr.Interpolation = layer.EnableHighRenderingQuality;
					// AddRectangle returns −1 when no rectangle was added, and nothing more is
					// done in that case.
					int id = sr.AddRectangle(size.Width / canvasWidth, size.Height / canvasWidth, null, Util.GetBlendMethod(((SelectableProperty)property[layer.ItemCode].LayerProperty["ブレンド"]).Selected));
					if (id > -1)
					{
						// The texture and light flags are set when the renderer contains the
						// rectangle, or when image lighting is on and the layer casts shadows.
						// Otherwise the rectangle is removed when lighting is off and left in
						// place when lighting is on.
						if (sr.Contains(id) || (sr.ApplyImageLighting && ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean))
						{
							// The last argument is the rectangle's weight; it is 1 here because a
							// layer without blur has a single sample.
							sr.SetLightProperty(id, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを受ける"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["ライトを受ける"]).Boolean, ((NumberProperty)property[layer.ItemCode].LayerProperty["ライトを透過"]).SingleValue * 0.01f, 1);
							EffectedNBitmap b = comp.GetEffectedImage(layer, time, property[layer.ItemCode]);
							if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
							{
								if (opacity < 1f)
								{
									byte[] data = b.Image.GetData();
									Parallel.ForStep4(3, data.Length, delegate(int n)
									{
										data[n] = (byte)(data[n] * opacity);
									});
								}
								sr.SetTexture(id, b.Image);
							}
							else
							{
								// An empty or missing effected image means there is nothing to
								// texture, so the queued rectangle is withdrawn.
								sr.Remove(id);
							}
						}
						else if (!sr.ApplyImageLighting)
						{
							sr.Remove(id);
						}
					}
				}
			}
		}

		#endregion

		#region 2Dレイヤのモーションブラー

		/// <summary>
		/// Accumulates a 2D layer over all motion-blur samples in the FrameBlender and then flushes
		/// it. The interpolation flag and blend method are set once for the whole layer, taking the
		/// blend mode from the first sample.
		/// </summary>
		private void RenderMotionBlur2D(ILayer layer, double time, int sample, ReadOnlyDictionary<int, LayerPropertyContainer>[] property, NiVE2.Drawing.Drawing2D.BlendableGraphics g, FrameBlender fb, bool filter)
		{
			fb.Clear();

			if (layer.EnableHighRenderingQuality)
			{
				g.Interpolation = true;
			}
			else
			{
				g.Interpolation = false;
			}
			g.BlendMethod = ((SelectableProperty)property[0][layer.ItemCode].LayerProperty["ブレンド"]).Selected;

			// Fast path for still images without a simulation effect. Samples whose transforms and
			// effect properties are identical are merged and drawn once with a higher weight,
			// instead of fetching the effected image once per sample.
			if (layer.IsImage && !layer.HaveSimulationEffect)
			{
				double basetime = layer.ToLocalTime(time);
				Matrix3D[] matrix = new Matrix3D[sample];
				// Maps each sample index to its draw weight: 1 for a new frame, 0 for a sample
				// merged into an earlier one or outside the in/out range, plus one for each sample
				// merged into it.
				Dictionary<int, int> indexFrame = new Dictionary<int, int>(sample);
				// Effect IDs are taken from sample 0 and used to compare effect properties between
				// samples.
				int[] targetID = new int[property[0][layer.ItemCode].EffectProperty.Count];
				property[0][layer.ItemCode].EffectProperty.Keys.CopyTo(targetID, 0);

				for (int i = 0; i < sample; i++)
				{
					double localtime = layer.ToLocalTime(comp.GetSampleTime(time, i));
					if (localtime >= layer.InPoint && localtime < layer.OutPoint)
					{
						float opacity = ((NumberProperty)property[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
						if (opacity > 0)
						{
							Matrix3D temp = new Matrix3D();
							System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(comp.GetSampleTime(time, i)));
							temp.Translate(r.X, r.Y);
							temp.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
							MatrixUtil.TransformLayer2D(layer, temp, property[i]);
							temp.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);
							// Looks for an earlier sample with an equal transform; slots of later
							// samples are still null and never match.
							int index = Array.FindIndex<Matrix3D>(matrix, delegate(Matrix3D x)
							{
								return temp.Equals(x);
							});
							if (index > -1)
							{
								// すでに計算市場の同一内容フレームがあった場合
								// フレーム内に隣接するレイヤやエフェクトなどで内容が変更された場合の保障として
								bool result = layer.CheckInputProperty(basetime, localtime);
								if (result)
								{
									// フレームが等しく内部のエフェクトプロパティが等しくない場合はエフェクトによって
									// 変化したと判断する
									LayerPropertyContainer p1 = property[i][layer.ItemCode];
									LayerPropertyContainer p2 = property[index][layer.ItemCode];
									foreach (int j in targetID)
									{
										if (!p1.EffectProperty[j].Equals(p2.EffectProperty[j]))
										{
											result = false;
											break;
										}
									}
								}
								// Example: samples 0, 1 and 2 share a transform, so indexFrame
								// ends as {0:3, 1:0, 2:0}, and only sample 0 is drawn, with weight
								// 3.
								if (result)
								{
									indexFrame[index]++;
									indexFrame.Add(i, 0);
								}
								else
								{
									matrix[i] = temp;
									indexFrame.Add(i, 1);
								}
							}
							else
							{
								matrix[i] = temp;
								indexFrame.Add(i, 1);
							}
						}
					}
					else
					{
						indexFrame.Add(i, 0);
					}
				}
				// Second pass: draws each sample that owns a frame, using its weight. A sample in
				// range with zero opacity has neither a matrix nor an indexFrame entry and
				// contributes a null frame.
				for (int i = 0; i < sample; i++)
				{
					if (matrix[i] != null)
					{
						float opacity = ((NumberProperty)property[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
						using (EffectedNBitmap b = comp.GetEffectedImage(layer, comp.GetSampleTime(time, i), property[i][layer.ItemCode]))
						{
							if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
							{
								if (opacity < 1f)
								{
									byte[] data = b.Image.GetData();
									Parallel.ForStep4(3, data.Length, delegate(int n)
									{
										data[n] = (byte)(data[n] * opacity);
									});
								}
								g.Transform = matrix[i];
								if (filter)
								{
									fb.FilteredDrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY), indexFrame[i]);
								}
								else
								{
									fb.DrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY), indexFrame[i]);
								}
							}
							else
							{
								// The effected image is empty, so a null frame is added in place
								// of this sample.
								fb.AddNullFrame();
							}
						}
					}
					else if (!indexFrame.ContainsKey(i))
					{
						fb.AddNullFrame();
					}
				}
			}
			else
			{
				// General path: every in-range sample is fetched and drawn on its own. A sample
				// with zero opacity or an empty image adds a null frame, and a sample outside the
				// in/out range adds nothing.
				for (int i = 0; i < sample; i++)
				{
					float opacity = ((NumberProperty)property[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
					double localtime = layer.ToLocalTime(comp.GetSampleTime(time, i));
					if (localtime >= layer.InPoint && localtime < layer.OutPoint)
					{
						if (opacity > 0)
						{
							using (EffectedNBitmap b = comp.GetEffectedImage(layer, comp.GetSampleTime(time, i), property[i][layer.ItemCode]))
							{
								if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
								{
									if (opacity < 1f)
									{
										byte[] data = b.Image.GetData();
										Parallel.ForStep4(3, data.Length, delegate(int n)
										{
											data[n] = (byte)(data[n] * opacity);
										});
									}
									Matrix3D matrix = new Matrix3D();
									System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(comp.GetSampleTime(time, i)));
									matrix.Translate(r.X, r.Y);
									matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
									MatrixUtil.TransformLayer2D(layer, matrix, property[i]);
									matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);
									g.Transform = matrix;
									if (filter)
									{
										fb.FilteredDrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY));
									}
									else
									{
										fb.DrawImage(b.Image, new System.Drawing.PointF(-b.Roi.ImageX, -b.Roi.ImageY));
									}
								}
								else
								{
									fb.AddNullFrame();
								}
							}
						}
						else
						{
							fb.AddNullFrame();
						}
					}
				}
			}
			// Flush writes the accumulated samples for this layer through g onto the canvas.
			fb.Flush();
		}

		#endregion

		#region 3Dレイヤのモーションブラー

		/// <summary>
		/// 3D counterpart of RenderMotionBlur2D. Each sample becomes its own rectangle, tagged with
		/// the layer's ItemCode and weighted so that in-range samples together carry the full
		/// sample count.
		/// </summary>
		private void RenderMotionBlur3D(ILayer layer, double time, int sample, ReadOnlyDictionary<int, LayerPropertyContainer> property, ReadOnlyDictionary<int, LayerPropertyContainer>[] blurProperty, double canvasWidth, double compWidth, ScanlineRenderer sr, Matrix4D[] cameraMatrix)
		{
			sr.Interpolation = layer.EnableHighRenderingQuality;

			if (layer.IsImage && !layer.HaveSimulationEffect)
			{
				double basetime = layer.ToLocalTime(time);
				Matrix4D[] matrix = new Matrix4D[sample];
				System.Drawing.Size[] size = new System.Drawing.Size[sample];
				Dictionary<int, int> indexFrame = new Dictionary<int, int>(sample);
				int[] targetItemID = new int[blurProperty[0][layer.ItemCode].EffectProperty.Count];
				blurProperty[0][layer.ItemCode].EffectProperty.Keys.CopyTo(targetItemID, 0);
				// Counts samples outside the in/out range; the weights are scaled up to make up
				// for them.
				float blankcount = 0;

				for (int i = 0; i < sample; i++)
				{
					double localtime = layer.ToLocalTime(comp.GetSampleTime(time, i));
					if (localtime >= layer.InPoint && localtime < layer.OutPoint)
					{
						float opacity = ((NumberProperty)blurProperty[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
						if (opacity > 0)
						{
							Matrix4D temp = new Matrix4D();
							Roi roi = comp.GetRoi(layer, comp.GetSampleTime(time, i), blurProperty[i][layer.ItemCode]);
							System.Drawing.RectangleF r = layer.GetImageBounds(localtime);
							// Size and transform follow Render3D, but use this sample's ROI,
							// bounds, properties and camera matrix.
							size[i] = new System.Drawing.Size(Util.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Util.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));
							temp.Translate(r.X / canvasWidth, r.Y / canvasWidth, 0);
							temp.Translate(-roi.ImageX / canvasWidth, -roi.ImageY / canvasWidth, 0);
							MatrixUtil.TransformLayer3D(layer, temp, compWidth, blurProperty[i]);
							temp.Multiple(cameraMatrix[i]);
							int index = Array.FindIndex<Matrix4D>(matrix, delegate(Matrix4D x)
							{
								return temp.Equals(x);
							});
							if (index > -1)
							{
								// すでに計算市場の同一内容フレームがあった場合
								// フレーム内に隣接するレイヤやエフェクトなどで内容が変更された場合の保障として
								bool result = layer.CheckInputProperty(basetime, localtime);
								{
									// フレームが等しく内部のエフェクトプロパティが等しくない場合はエフェクトによって
									// 変化したと判断する
									LayerPropertyContainer p1 = blurProperty[i][layer.ItemCode];
									LayerPropertyContainer p2 = blurProperty[index][layer.ItemCode];
									foreach (int j in targetItemID)
									{
										if (!p1.EffectProperty[j].Equals(p2.EffectProperty[j]))
										{
											result = false;
											break;
										}
									}
								}
								if (result)
								{
									indexFrame[index]++;
									indexFrame.Add(i, 0);
								}
								else
								{
									matrix[i] = temp;
									indexFrame.Add(i, 1);
								}
							}
							else
							{
								matrix[i] = temp;
								indexFrame.Add(i, 1);
							}
						}
					}
					else
					{
						indexFrame.Add(i, 0);
						blankcount++;
					}
				}
				// Weight scale sample / in-range samples. Example: 8 samples with 2 blank gives
				// 8/6 ≈ 1.333, so a frame merged from 3 samples gets weight 4.
				float bc = sample / (sample - blankcount);
				for (int i = 0; i < sample; i++)
				{
					if (matrix[i] != null)
					{
						sr.Model = matrix[i];
						// Weight is the merge count times bc. The shadow and light flags below are
						// read from property, the dictionary for the current time, while the
						// geometry comes from the per-sample dictionaries.
						int id = sr.AddRectangle(size[i].Width / canvasWidth, size[i].Height / canvasWidth, null, Util.GetBlendMethod(((SelectableProperty)blurProperty[i][layer.ItemCode].LayerProperty["ブレンド"]).Selected), layer.ItemCode, indexFrame[i] * bc);
						if (id > -1)
						{
							if (sr.Contains(id) || (sr.ApplyImageLighting && ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean))
							{
								// The light weight is the share of all samples: with weight 4 out
								// of 8 samples it is 0.5.
								sr.SetLightProperty(id, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを受ける"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["ライトを受ける"]).Boolean, ((NumberProperty)property[layer.ItemCode].LayerProperty["ライトを透過"]).SingleValue * 0.01f, indexFrame[i] * bc / comp.MotionBlurSampling);
								EffectedNBitmap b = comp.GetEffectedImage(layer, comp.GetSampleTime(time, i), blurProperty[i][layer.ItemCode]);
								if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
								{
									float opacity = ((NumberProperty)blurProperty[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
									if (opacity < 1f)
									{
										byte[] data = b.Image.GetData();
										Parallel.ForStep4(3, data.Length, delegate(int n)
										{
											data[n] = (byte)(data[n] * opacity);
										});
									}
									sr.SetTexture(id, b.Image);
								}
								else
								{
									sr.Remove(id);
								}
							}
							else if (!sr.ApplyImageLighting)
							{
								sr.Remove(id);
							}
						}
					}
				}
			}
			else
			{
				// Local times and the blank count are computed before any rectangle is added,
				// because bc has to be known for the first one.
				double[] sampletime = new double[sample];
				float blankCount = 0;
				for (int i = 0; i < sample; i++)
				{
					sampletime[i] = layer.ToLocalTime(comp.GetSampleTime(time, i));
					if (sampletime[i] < layer.InPoint || sampletime[i] >= layer.OutPoint)
					{
						blankCount++;
					}
				}
				float bc = sample / (sample - blankCount);
				for (int i = 0; i < sample; i++)
				{
					double localtime = sampletime[i];
					if (localtime >= layer.InPoint && localtime < layer.OutPoint)
					{
						float opacity = ((NumberProperty)blurProperty[i][layer.ItemCode].LayerProperty["不透明度"]).SingleValue * 0.01f;
						if (opacity > 0)
						{
							Roi roi = comp.GetRoi(layer, comp.GetSampleTime(time, i), blurProperty[i][layer.ItemCode]);
							if (roi != null)
							{
								System.Drawing.Size size = new System.Drawing.Size(Util.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Util.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));
								// Skips samples whose ROI extent is zero in either direction.
								if (size.Width > 0 && size.Height > 0)
								{
									Matrix4D model = new Matrix4D();
									System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(comp.GetSampleTime(time, i)));
									model.Translate(r.X / canvasWidth, r.Y / canvasWidth, 0);
									model.Translate(-roi.ImageX / canvasWidth, -roi.ImageY / canvasWidth, 0);
									MatrixUtil.TransformLayer3D(layer, model, compWidth, blurProperty[i]);
									model.Multiple(cameraMatrix[i]);
									sr.Model = model;
									sr.Interpolation = layer.EnableHighRenderingQuality;
									// Samples are not merged on this path, so each rectangle gets
									// weight bc and its light weight is bc divided by the sample
									// count.
									int id = sr.AddRectangle(size.Width / canvasWidth, size.Height / canvasWidth, null, Util.GetBlendMethod(((SelectableProperty)blurProperty[i][layer.ItemCode].LayerProperty["ブレンド"]).Selected), layer.ItemCode, bc);
									if (id > -1)
									{
										if (sr.Contains(id) || (sr.ApplyImageLighting && ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean))
										{
											sr.SetLightProperty(id, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを落とす"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["シャドウを受ける"]).Boolean, ((BooleanProperty)property[layer.ItemCode].LayerProperty["ライトを受ける"]).Boolean, ((NumberProperty)property[layer.ItemCode].LayerProperty["ライトを透過"]).SingleValue * 0.01f, bc / comp.MotionBlurSampling);
											EffectedNBitmap b = comp.GetEffectedImage(layer, comp.GetSampleTime(time, i), blurProperty[i][layer.ItemCode]);
											if (b != null && b.Image.Width > 0 && b.Image.Height > 0)
											{
												if (opacity < 1f)
												{
													byte[] data = b.Image.GetData();
													Parallel.ForStep4(3, data.Length, delegate(int n)
													{
														data[n] = (byte)(data[n] * opacity);
													});
												}
												sr.SetTexture(id, b.Image);
											}
											else
											{
												sr.Remove(id);
											}
										}
										else if (!sr.ApplyImageLighting)
										{
											sr.Remove(id);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region ワイヤーフレーム描画

		/// <summary>
		/// Outlines one 2D layer directly on the canvas. It uses Render2D's transform chain and
		/// projects the four ROI corners, then draws the four edges and the diagonal from point2 to
		/// point0.
		/// </summary>
		private void Render2DWireFlame(NBitmap canvas, ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, System.Drawing.Rectangle clip, ColorPenBase pen)
		{
			Roi roi = comp.GetRoi(layer, time, property[layer.ItemCode]);
			if (roi != null)
			{
				Matrix3D matrix = new Matrix3D();
				System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(time));
				matrix.Translate(r.X, r.Y);
				matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
				MatrixUtil.TransformLayer2D(layer, matrix, property);
				matrix.Scale((float)comp.ResolutionRate, (float)comp.ResolutionRate);

				System.Drawing.Size size = new System.Drawing.Size(Math.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Math.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));

				System.Drawing.PointF point0 = matrix.GetPoint(-roi.ImageX, -roi.ImageY);
				System.Drawing.PointF point1 = matrix.GetPoint(size.Width - roi.ImageX, -roi.ImageY);
				System.Drawing.PointF point2 = matrix.GetPoint(size.Width - roi.ImageX, size.Height - roi.ImageY);
				System.Drawing.PointF point3 = matrix.GetPoint(-roi.ImageX, size.Height - roi.ImageY);

				Util.DrawLine(canvas, clip, point0, point1, pen);
				Util.DrawLine(canvas, clip, point1, point2, pen);
				Util.DrawLine(canvas, clip, point2, point0, pen);
				Util.DrawLine(canvas, clip, point0, point3, pen);
				Util.DrawLine(canvas, clip, point3, point2, pen);
			}
		}

		/// <summary>
		/// Like Render3D but queues only an untextured rectangle, which DrawWireFlame later traces.
		/// The returned id is not needed and is ignored.
		/// </summary>
		private void Render3DWireFlame(ILayer layer, double time, ReadOnlyDictionary<int, LayerPropertyContainer> property, double width, ScanlineRenderer sr, Matrix4D cameraMatrix)
		{
			Roi roi = comp.GetRoi(layer, time, property[layer.ItemCode]);
			if (roi != null)
			{
				System.Drawing.Size size = new System.Drawing.Size(Math.Max(roi.ImageWidth + roi.ImageX, roi.InterestWidth + roi.InterestX), Math.Max(roi.ImageHeight + roi.ImageY, roi.InterestHeight + roi.InterestY));
				Matrix4D model = new Matrix4D();
				System.Drawing.RectangleF r = layer.GetImageBounds(layer.ToLocalTime(time));
				model.Translate(r.X / width, r.Y / width, 0);
				model.Translate(-roi.ImageX / width, -roi.ImageY / width, 0);
				MatrixUtil.TransformLayer3D(layer, model, width, property);
				model.Multiple(cameraMatrix);
				sr.Model = model;
				sr.Interpolation = layer.EnableHighRenderingQuality;
				sr.AddRectangle(size.Width / width, size.Height / width, null, Util.GetBlendMethod(((SelectableProperty)property[layer.ItemCode].LayerProperty["ブレンド"]).Selected));
			}
		}

		/// <summary>
		/// Returns the bounds corners as a closed five-point polygon with the first corner
		/// repeated. The matrix scales by 1/rate before the layer transform and is not scaled back.
		/// </summary>
		private System.Drawing.PointF[] GetBoundingBox2D(ILayer selected, System.Drawing.RectangleF rect, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			Matrix3D matrix = new Matrix3D();
			matrix.Translate(rect.X, rect.Y);
			matrix.Scale(1f / (float)comp.ResolutionRate, 1f / (float)comp.ResolutionRate);
			MatrixUtil.TransformLayer2D(selected, matrix, property);
			return new System.Drawing.PointF[]{
				matrix.GetPoint(0, 0),
				matrix.GetPoint(0, rect.Height),
				matrix.GetPoint(rect.Width, rect.Height),
				matrix.GetPoint(rect.Width, 0),
				matrix.GetPoint(0, 0)
			};
		}

		/// <summary>
		/// Maps the "アンカーポイント" value through the layer's 2D transform alone, without the bounds
		/// offset used for the outline.
		/// </summary>
		private System.Drawing.PointF GetAnchorPoint2D(ILayer selected, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			Matrix3D matrix = new Matrix3D();
			MatrixUtil.TransformLayer2D(selected, matrix, property);
			System.Drawing.PointF anchor = ((VertexProperty)property[selected.ItemCode].LayerProperty["アンカーポイント"]).PointFValue;
			return matrix.GetPoint(anchor.X, anchor.Y);
		}

		/// <summary>
		/// Screen outline of a 3D layer. The bounds rectangle is projected as two triangles clipped
		/// at the near plane, the result is clipped to the screen with a 2-pixel margin, and the
		/// points are ordered by angle around their centre. Returns null when no triangle survives
		/// the near-plane clipping.
		/// </summary>
		private System.Drawing.PointF[] GetBoundingBox3D(ILayer selected, ILayer camera, System.Drawing.RectangleF rect, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;
			System.Drawing.Size size = comp.Size;
			Matrix4D cameraMatrix = new Matrix4D();
			if (camera != null)
			{
				cameraProperty = property[camera.ItemCode].LayerProperty;

				Matrix4D rootMatrix = new Matrix4D();
				MatrixUtil.TransformLayer3D(camera.ParentLayer, rootMatrix, size.Width, property);
				rootMatrix.Invert();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, rootMatrix, camera.GetParentMatrix3D()));
			}
			else
			{
				cameraProperty = comp.GetDefaultCameraProperty();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, null));
			}

			Matrix4D worldMatrix = MatrixUtil.Perspective(comp.GetFieldOfView(((NumberProperty)cameraProperty["ズーム"]).DoubleValue, true), (double)size.Width / size.Height, double.MaxValue, ScanlineRenderingObject.NearZ);
			Matrix4D modeMatrix = new Matrix4D();
			modeMatrix.Translate(rect.X / size.Width, rect.Y / size.Width, 0);
			modeMatrix.Scale(1d / comp.ResolutionRate, 1d / comp.ResolutionRate, 1d / comp.ResolutionRate);
			MatrixUtil.TransformLayer3D(selected, modeMatrix, size.Width, property);
			modeMatrix.Multiple(cameraMatrix);
			modeMatrix.Scale(comp.ResolutionRate, comp.ResolutionRate, comp.ResolutionRate);
			List<System.Drawing.PointF> points = new List<System.Drawing.PointF>();
			// First triangle: the corners (0,0), (0,h) and (w,h), divided by the composition width
			// like the model matrix.
			System.Drawing.PointF[] temp = TransformVertex(new Vertex[]{
			new Vertex(0, 0, 0),
			new Vertex(0, rect.Height / size.Width, 0),
			new Vertex(rect.Width / size.Width, rect.Height / size.Width, 0)
		}, modeMatrix, worldMatrix, size.Width, size.Height);
			if (temp != null)
			{
				points.AddRange(temp);
			}
			temp = TransformVertex(new Vertex[]{
			new Vertex(rect.Width / size.Width, rect.Height / size.Width, 0),
			new Vertex(rect.Width / size.Width, 0, 0),
			new Vertex(0, 0, 0)
		}, modeMatrix, worldMatrix, size.Width, size.Height);
			// The second triangle is added only if the first produced points. When its first point
			// repeats the last one collected, the duplicate is dropped so that the shared vertex
			// appears once.
			if (temp != null && points.Count > 0)
			{
				if (temp[0].Equals(points[points.Count - 1]))
				{
					points.RemoveAt(points.Count - 1);
				}
				points.AddRange(temp);
			}
			// Closes the polygon: a duplicate end point is removed and the first point is
			// appended, so every consecutive pair forms an edge, including the closing one.
			if (points.Count > 0)
			{
				System.Drawing.PointF f = points[0];
				if (f.Equals(points[points.Count - 1]))
				{
					points.RemoveAt(points.Count - 1);
				}
				points.Add(points[0]);

				// Screen rectangle grown by 2 pixels on each side and closed like the polygon.
				System.Drawing.PointF[] screen = new System.Drawing.PointF[]{
			new System.Drawing.PointF(-2, -2),
			new System.Drawing.PointF(-2, size.Height + 2),
			new System.Drawing.PointF(size.Width + 2, size.Height + 2),
			new System.Drawing.PointF(size.Width + 2, -2),
			new System.Drawing.PointF(-2, -2)
		};

				List<System.Drawing.PointF> updatedPoints = new List<System.Drawing.PointF>();
				// Collects every point where a polygon edge crosses a screen edge; a NaN X from
				// GetCrossPointDouble means the two segments do not cross.
				for (int i = 1; i < points.Count; i++)
				{
					for (int j = 1; j < screen.Length; j++)
					{
						System.Drawing.PointF crossPoint = Util.GetCrossPointDouble(points[i - 1], points[i], screen[j - 1], screen[j]);
						if (!float.IsNaN(crossPoint.X))
						{
							updatedPoints.Add(crossPoint);
						}
					}
				}

				// Starts at 1 because points[0] is repeated at the end. Vertices strictly inside
				// the padded screen are kept as they are.
				for (int i = 1; i < points.Count; i++)
				{
					System.Drawing.PointF point = points[i];
					if (point.X > -2 && point.X < size.Width + 2 && point.Y > -2 && point.Y < size.Height + 2)
					{
						updatedPoints.Add(point);
					}
				}

				// Screen corners that lie inside the polygon are added, so that an outline
				// covering a whole corner still reaches it.
				for (int i = 1; i < screen.Length; i++)
				{
					if (CheckInnerPoint(points, screen[i]))
					{
						updatedPoints.Add(screen[i]);
					}
				}

				float maxX = float.MinValue;
				float maxY = float.MinValue;
				float minX = float.MaxValue;
				float minY = float.MaxValue;
				updatedPoints.ForEach(delegate(System.Drawing.PointF p)
				{
					maxX = Util.Max(maxX, p.X);
					maxY = Util.Max(maxY, p.Y);
					minX = Util.Min(minX, p.X);
					minY = Util.Min(minY, p.Y);
				});

				// Centre of the collected points' bounding box; the angle sort is taken around
				// this point.
				float cx = (maxX - minX) * 0.5f + minX;
				float cy = (maxY - minY) * 0.5f + minY;

				KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF>[] orderliness = new KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF>[updatedPoints.Count];
				for (int i = 0; i < orderliness.Length; i++)
				{
					System.Drawing.PointF t = updatedPoints[i];
					// Sort key: the angle from Atan2 plus π, which lies between 0 and 2π, then the
					// distance from the centre.
					orderliness[i] = new KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF>(new KeyValuePair<double, double>(Math.Atan2(t.Y - cy, t.X - cx) + Math.PI, Math.Sqrt((t.X - cx) * (t.X - cx) + (t.Y - cy) * (t.Y - cy))), t);
				}

				// Sorts by ascending angle; points at the same angle put the farther one first.
				Array.Sort<KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF>>(orderliness, delegate(KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF> x, KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF> y)
				{
					int result = x.Key.Key.CompareTo(y.Key.Key);
					if (result == 0)
					{
						return y.Key.Value.CompareTo(x.Key.Value);
					}
					else
					{
						return result;
					}
				});

				return Array.ConvertAll<KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF>, System.Drawing.PointF>(orderliness, delegate(KeyValuePair<KeyValuePair<double, double>, System.Drawing.PointF> x) { return x.Value; });
			}
			return null;
		}

		/// <summary>
		/// Builds the glyph for a light layer. Returns point groups in screen pixels: one-point
		/// groups become markers and the two-point group becomes a line.
		/// </summary>
		private System.Drawing.PointF[][] GetLightPoint(ILayer selected, ILayer camera, ReadOnlyDictionary<int, LayerPropertyContainer> property, double time)
		{
			ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;
			System.Drawing.Size size = comp.Size;
			Matrix4D cameraMatrix = new Matrix4D();
			if (camera != null)
			{
				cameraProperty = property[camera.ItemCode].LayerProperty;

				Matrix4D rootMatrix = new Matrix4D();
				MatrixUtil.TransformLayer3D(camera.ParentLayer, rootMatrix, size.Width, property);
				rootMatrix.Invert();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, rootMatrix, camera.GetParentMatrix3D()));
			}
			else
			{
				cameraProperty = comp.GetDefaultCameraProperty();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, null));
			}
			Matrix4D worldMatrix = MatrixUtil.Perspective(comp.GetFieldOfView(((NumberProperty)cameraProperty["ズーム"]).DoubleValue, true), (double)size.Width / size.Height, double.MaxValue, ScanlineRenderingObject.NearZ);

			Matrix4D cameraMatrix2 = new Matrix4D();
			Vertex targetPoint = ((VertexProperty)property[selected.ItemCode].LayerProperty["目標点"]).VertexValue;
			Vertex position = ((VertexProperty)property[selected.ItemCode].LayerProperty["位置"]).VertexValue;
			// Target and position are divided by the composition width into the normalized units
			// that the matrices use.
			targetPoint.Multiple(1d / size.Width);
			position.Multiple(1d / size.Width);
			ReadOnlyDictionary<string, PropertyBase> selectedProperty = property[selected.ItemCode].LayerProperty;

			if (selected.ParentLayer != null)
			{
				MatrixUtil.TransformLayer3D(selected.ParentLayer, cameraMatrix2, size.Width, property);
			}

			// The light's own frame, built like a camera from its properties, is inverted and
			// multiplied by the scene camera. This maps points given in the light's frame to
			// camera space.
			cameraMatrix2 = MatrixUtil.CreateCameraMatrix(selectedProperty, size.Width, cameraMatrix2, selected.GetParentMatrix3D());
			cameraMatrix2.Invert();
			cameraMatrix2.Multiple(cameraMatrix);

			double x = 0;
			double y = 0;
			// point1 lies on −Z of the light frame at the distance from position to target, and
			// center is the frame's origin.
			Vertex dist = Vertex.Subtract(position, targetPoint);
			System.Drawing.PointF point1 = TransformVertex(x, y, -dist.GetLength(), size.Width, size.Height, cameraMatrix2, worldMatrix);
			System.Drawing.PointF center = TransformVertex(0, 0, 0, size.Width, size.Height, cameraMatrix2, worldMatrix);
			// Light types 0 and 1 get markers at both ends plus a line between them; any other
			// type gets only the centre marker.
			int light = (int)((SelectableProperty)selected.GetLightProperty(selected.ToLocalTime(time))["種類"]).Selected;
			if (light == 0 || light == 1)
			{
				return new System.Drawing.PointF[][] { new System.Drawing.PointF[] { point1 }, new System.Drawing.PointF[] { center }, new System.Drawing.PointF[] { center, point1 } };
			}
			else
			{
				return new System.Drawing.PointF[][] { new System.Drawing.PointF[] { center } };
			}
		}

		/// <summary>
		/// Projects the layer's anchor point to screen pixels. The anchor is divided by the
		/// composition width and its Z is negated before the model and projection matrices are
		/// applied.
		/// </summary>
		private System.Drawing.PointF GetAnchorPoint3D(ILayer selected, ILayer camera, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			ReadOnlyDictionary<string, PropertyBase> cameraProperty = null;
			System.Drawing.Size size = comp.Size;
			Matrix4D cameraMatrix = new Matrix4D();
			if (camera != null)
			{
				cameraProperty = property[camera.ItemCode].LayerProperty;

				Matrix4D rootMatrix = new Matrix4D();
				MatrixUtil.TransformLayer3D(camera.ParentLayer, rootMatrix, size.Width, property);
				rootMatrix.Invert();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, rootMatrix, camera.GetParentMatrix3D()));
			}
			else
			{
				cameraProperty = comp.GetDefaultCameraProperty();
				cameraMatrix.Multiple(MatrixUtil.CreateCameraMatrix(cameraProperty, size.Width, null));
			}
			Matrix4D worldMatrix = MatrixUtil.Perspective(comp.GetFieldOfView(((NumberProperty)cameraProperty["ズーム"]).DoubleValue, true), (double)size.Width / size.Height, double.MaxValue, ScanlineRenderingObject.NearZ);

			Matrix4D modelMatrix = new Matrix4D();
			MatrixUtil.TransformLayer3D(selected, modelMatrix, size.Width, property);
			modelMatrix.Multiple(cameraMatrix);
			Vertex anchor = ((VertexProperty)property[selected.ItemCode].LayerProperty["アンカーポイント"]).VertexValue;
			anchor.Multiple(1d / size.Width);
			return TransformVertex(anchor.X, anchor.Y, -anchor.Z, size.Width, size.Height, modelMatrix, worldMatrix);
		}

		/// <summary>
		/// Multiplies a point as a row vector (x,y,z,1) by model and then by world, which puts the
		/// translation in row 3. It then divides by |w| and maps normalized coordinates to pixels:
		/// x/w = −1 → 0, 0 → width/2, 1 → width.
		/// </summary>
		private System.Drawing.PointF TransformVertex(double x, double y, double z, double width, double height, Matrix4D model, Matrix4D world)
		{
			double mx = model[0, 0] * x + model[1, 0] * y + model[2, 0] * z + model[3, 0];
			double my = model[0, 1] * x + model[1, 1] * y + model[2, 1] * z + model[3, 1];
			double mz = model[0, 2] * x + model[1, 2] * y + model[2, 2] * z + model[3, 2];
			double mw = model[0, 3] * x + model[1, 3] * y + model[2, 3] * z + model[3, 3];
			x = world[0, 0] * mx + world[1, 0] * my + world[2, 0] * mz + world[3, 0] * mw;
			y = world[0, 1] * mx + world[1, 1] * my + world[2, 1] * mz + world[3, 1] * mw;
			mw = world[0, 3] * mx + world[1, 3] * my + world[2, 3] * mz + world[3, 3] * mw;

			// Taking the absolute value of w keeps points behind the camera on the screen side,
			// and w is raised to Epsilon when smaller so the division stays finite.
			mw = Util.Abs(mw);

			if (mw < ScanlineRenderingObject.Epsilon)
			{
				mw = ScanlineRenderingObject.Epsilon;
			}

			float mdx = (float)(((x / mw) + 1) * width * 0.5);
			float mdy = (float)(((y / mw) + 1) * height * 0.5);
			// Both coordinates are clamped to ±1,000,000 so that extreme projections remain usable
			// as drawing coordinates.
			if (mdx > 1000000)
			{
				mdx = 1000000;
			}
			else if (mdx < -1000000)
			{
				mdx = -1000000;
			}
			if (mdy > 1000000)
			{
				mdy = 1000000;
			}
			else if (mdy < -1000000)
			{
				mdy = -1000000;
			}
			return new System.Drawing.PointF(mdx, mdy);
		}

		/// <summary>
		/// Projects a polygon after clipping it against the near plane. The model transform is
		/// applied first, vertices are clipped in that space, and the result is projected with
		/// world and mapped to pixels as in the single-point overload, without the ±1,000,000
		/// clamp.
		/// </summary>
		private System.Drawing.PointF[] TransformVertex(Vertex[] vertex, Matrix4D model, Matrix4D world, double width, double height)
		{
			int clip = 0;
			Matrix4D worldMatrix = null;
			worldMatrix = model;

			UVVertex[] lv = new UVVertex[vertex.Length];
			for (int i = 0; i < vertex.Length; i++)
			{
				Vertex v = vertex[i];
				UVVertex lvx = new UVVertex(
					worldMatrix[0, 0] * v.X + worldMatrix[1, 0] * v.Y + worldMatrix[2, 0] * v.Z + worldMatrix[3, 0],
					worldMatrix[0, 1] * v.X + worldMatrix[1, 1] * v.Y + worldMatrix[2, 1] * v.Z + worldMatrix[3, 1],
					worldMatrix[0, 2] * v.X + worldMatrix[1, 2] * v.Y + worldMatrix[2, 2] * v.Z + worldMatrix[3, 2],
					worldMatrix[0, 3] * v.X + worldMatrix[1, 3] * v.Y + worldMatrix[2, 3] * v.Z + worldMatrix[3, 3],
					0, 0);
				lv[i] = lvx;
				// Counts vertices with Z greater than −NearZ; when all of them are, nothing is
				// visible and null is returned.
				if (lvx.Z > -ScanlineRenderingObject.NearZ)
				{
					clip++;
				}
			}
			if (clip >= lv.Length)
			{
				return null;
			}

			List<UVVertex> vl = new List<UVVertex>();
#region クリッピング
			bool inside = false;
			for (int i = 0; i < lv.Length; i++)
			{
				// Vertices with Z at or below −NearZ are kept unchanged and reset the flag, so the
				// next clipped vertex tests its edge to the previous vertex again.
				if (lv[i].Z <= -ScanlineRenderingObject.NearZ)
				{
					vl.Add(lv[i]);
					inside = false;
				}
				else
				{
#region カリングされる座標
					UVVertex p = lv[i];
					UVVertex pn;
					Vertex c = new Vertex();
					double BC2 = 0;

					// For the first clipped vertex of a run, the edge from the previous vertex
					// (wrapping to the last one for index 0) is tested, and its crossing point is
					// added.
					if (!inside)
					{
#region 前に有効な座標があるかで判別
						if (i - 1 < 0)
						{
							pn = lv[lv.Length - 1];
						}
						else
						{
							pn = lv[i - 1];
						}

						c = new Vertex(pn.X - p.X, pn.Y - p.Y, pn.Z - p.Z);
						Vertex nvz = nZ;

						double p1 = nvz.DotProduct(new Vertex(p.X, p.Y, p.Z - ScanlineRenderingObject.NearZ));
						double p2 = nZ.DotProduct(new Vertex(pn.X, pn.Y, pn.Z - ScanlineRenderingObject.NearZ));

						if (p1 * p2 <= 0)
						{
							// 交差する
							Vertex nv = nZ;
							BC2 = nv.DotProduct(c);
							// t = (NearZ + p.Z) / (p.Z − pn.Z); the point p + c·t therefore has Z
							// equal to −NearZ.
							double t1 = (ScanlineRenderingObject.NearZ - nZ.DotProduct(p.Vertex)) / BC2;
							vl.Add(new UVVertex(p.X + c.X * t1, p.Y + c.Y * t1, p.Z + c.Z * t1, 0, 0));
						}
#endregion
					}
					// The edge to the next vertex, wrapping to index 0, is always tested, so a run
					// of clipped vertices closes with its exit crossing.
					pn = lv[(i + 1) % lv.Length];
					c = new Vertex(pn.X - p.X, pn.Y - p.Y, pn.Z - p.Z);
					Vertex nv2 = nZ;
					BC2 = nv2.DotProduct(c);
					Vertex nv3 = nZ;
					double p3 = nv3.DotProduct(new Vertex(p.X, p.Y, p.Z - ScanlineRenderingObject.NearZ));
					double p4 = nZ.DotProduct(new Vertex(pn.X, pn.Y, pn.Z - ScanlineRenderingObject.NearZ));

					if (p3 * p4 <= 0)
					{
						// 交差する
						double t2 = (ScanlineRenderingObject.NearZ - nZ.DotProduct(p.Vertex)) / BC2;

						vl.Add(new UVVertex(p.X + c.X * t2, p.Y + c.Y * t2, p.Z + c.Z * t2, 0, 0));
					}
					// Marks that the previous vertex was clipped, so the next clipped vertex skips
					// the incoming-edge test.
					inside = true;
#endregion
				}
			}
			lv = vl.ToArray();
#endregion

			worldMatrix = world;

			System.Drawing.PointF[] point = new System.Drawing.PointF[lv.Length];
			for (int i = 0; i < lv.Length; i++)
			{
				UVVertex lvx = lv[i];
				lvx = new UVVertex(
					worldMatrix[0, 0] * lvx.X + worldMatrix[1, 0] * lvx.Y + worldMatrix[2, 0] * lvx.Z + worldMatrix[3, 0] * lvx.W,
					worldMatrix[0, 1] * lvx.X + worldMatrix[1, 1] * lvx.Y + worldMatrix[2, 1] * lvx.Z + worldMatrix[3, 1] * lvx.W,
					worldMatrix[0, 2] * lvx.X + worldMatrix[1, 2] * lvx.Y + worldMatrix[2, 2] * lvx.Z + worldMatrix[3, 2] * lvx.W,
					worldMatrix[0, 3] * lvx.X + worldMatrix[1, 3] * lvx.Y + worldMatrix[2, 3] * lvx.Z + worldMatrix[3, 3] * lvx.W,
					lvx.U, lvx.V);

				// As in the single-point overload, |W| is raised to at least Epsilon before the
				// perspective divide.
				lvx.W = Util.Abs(lvx.W);
				if (lvx.W <= ScanlineRenderingObject.Epsilon)
				{
					lvx.W = ScanlineRenderingObject.Epsilon;
				}
				lvx.X /= lvx.W;
				lvx.Y /= lvx.W;
				lvx.Z /= lvx.W;

				point[i] =
					new System.Drawing.PointF(
						(float)((lvx.X + 1) * width * 0.5),
						(float)((lvx.Y + 1) * height * 0.5));
			}
			return point;
		}

		/// <summary>
		/// Point-in-polygon test on the polygon moved so that the point is at the origin. Edge
		/// crossings are counted on each of the four half-axes, and the point counts as inside only
		/// if all four counts are odd.
		/// </summary>
		private bool CheckInnerPoint(List<System.Drawing.PointF> polygon, System.Drawing.PointF point)
		{
			float px = point.X;
			float py = point.Y;
			int i = -1;
			System.Drawing.PointF a = new System.Drawing.PointF();
			bool parallel = false;
			do
			{
				// Searches for a vertex that lies on neither axis, to use as the starting vertex;
				// if every vertex lies on an axis, the result is false.
				i++;
				a = polygon[i];
				a.X -= px;
				a.Y -= py;
				parallel = (a.X == 0 || a.Y == 0);
			} while (parallel && i < polygon.Count - 1);
			if (!parallel)
			{
				int cl1, cl2, cl3, cl4;
				cl1 = cl2 = cl3 = cl4 = 0;
				// Set one below the vertex after i, so the first increment in the loop visits that
				// vertex. The walk stops after the edge that returns to vertex i.
				int s = (i + 1) % polygon.Count - 1;
				System.Drawing.PointF b = new System.Drawing.PointF();
				do
				{
					s = (s + 1) % polygon.Count;
					b = polygon[s];
					b.X -= px;
					b.Y -= py;
					float bx = b.X - a.X;
					float by = b.Y - a.Y;
					// The edge crosses the Y axis: the y value at x = 0 decides between the
					// positive half (cl3) and the negative half (cl4).
					if ((a.X <= 0 && b.X > 0) ||
						(b.X <= 0 && a.X > 0))
					{
						if (bx != 0)
						{
							if (((-(a.X / bx) * by) + a.Y) > 0)
							{
								cl3++;
							}
							else
							{
								cl4++;
							}
						}
					}
					// The edge crosses the X axis: the x value at y = 0 decides between the
					// positive half (cl1) and the negative half (cl2).
					if ((a.Y <= 0 && b.Y > 0) ||
						(b.Y <= 0 && a.Y > 0))
					{
						if (by != 0)
						{
							if (((-(a.Y / by) * bx) + a.X) > 0)
							{
								cl1++;
							}
							else
							{
								cl2++;
							}
						}
					}
					a = b;
				} while (s != i);
				// The point is reported inside only when every half-axis was crossed an odd number
				// of times.
				return ((cl1 & 1) > 0 && (cl2 & 1) > 0 && (cl3 & 1) > 0 && (cl4 & 1) > 0);
			}
			else
			{
				return false;
			}
		}

		#endregion

		#endregion

		#endregion
	}
}
