/*
 * Rasterizes one object's triangles for a scanline renderer, one output row at a time. SetTriangle
 * and SetRectangle transform each polygon by the model matrix and cut it at the near plane. They
 * then apply the world matrix and a perspective divide, and keep the polygon only if it overlaps
 * the screen square whose coordinates run from 0 to 2. The first TryGetRenderingLine call freezes
 * the triangle list and its bounding box, and later additions are refused. Each row is then
 * produced lazily by one of six pixel generators, chosen by texture, bilinear interpolation and
 * lighting; supersampled sub-rows are averaged down to one output row.
 */
using System.Collections.Generic;
using System.Drawing;

using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils {
	/// <summary>
	/// Holds one object's projected triangles, its fill source (texture or solid colour) and the
	/// blend, object code and weight copied into every pixel it emits.
	/// </summary>
	internal class ScanlineRenderingObject {
		// 定数宣言
		public static readonly double ClipZ = -2.0;
		/// <summary>
		/// Near clipping distance: TransformVertex counts vertices with Z greater than -NearZ as in
		/// front, and places the cut points it creates at z = -NearZ.
		/// </summary>
		public static readonly double NearZ = 0.000001;
		/// <summary>
		/// Lower clamp for |W| before the perspective divide, and the tolerance of the
		/// edge-crossing product test in TransformVertex.
		/// </summary>
		public static readonly double Epsilon = 0.0000000001;
		/// <summary>
		/// Set to ClipZ + 1.0, that is -1.0, in the static constructor, and used in the visibility
		/// count after the perspective divide.
		/// </summary>
		public static readonly double ToleranceZ;
		/// <summary>
		/// Shared "nothing here" pixel. GetRenderingLineSuperSampling detects it with
		/// ReferenceEquals, so generators must yield this very instance, not an equal copy.
		/// </summary>
		public static readonly RenderingPixel NullPixel = null;
		/// <summary>
		/// Normal of the near clipping plane, (0, 0, -1). Its dot product with a point gives -Z, so
		/// the clipping maths works on Z alone.
		/// </summary>
		private static readonly Vertex nZ;

		/// <summary>
		/// Becomes true on the first TryGetRenderingLine call. From then on SetTriangle and
		/// SetRectangle return false, and the bounds and fixedTriangle are no longer recomputed.
		/// </summary>
		private bool preprocessed;
		private int width;
		private int height;
		/// <summary>
		/// Texture size in texels; it stays 0 when no texture is given, which is harmless because
		/// every texture path is gated on tex being non-null.
		/// </summary>
		private int twidth;
		private int theight;
		private int objectCode;
		private float frameWeight;
		private double addx;
		private double addy;
		private NBitmap tex;
		private BlendMethod method;
		/// <summary>
		/// Triangles collected before preprocessing. fixedTriangle is the array snapshot that the
		/// row generators index.
		/// </summary>
		private List<Triangle> triangle;
		private Triangle[] fixedTriangle;
		private LightingRayTrace lighting;
		/// <summary>
		/// ToleranceZ and NullPixel are built here because they depend on ClipZ.
		/// </summary>
		static ScanlineRenderingObject() {
			ToleranceZ = ClipZ + 1.0;
			// NullPixel is fully transparent and has depth ClipZ, object code -1 and weight 0.
			NullPixel = new RenderingPixel(0x00, 0x00, 0x00, 0x00, ClipZ, new BlendMethod(NiVE2.Drawing.Blend.Normal), -1, 0.0f);
			nZ = new Vertex(0.0, 0.0, -1.0);
		}
		// -------------------------------
		// 新規作成時の値
		private bool interpolation = true;
		/// <summary>
		/// A value of 1 or less selects the plain path. A value of n samples n sub-rows per row and
		/// n sub-columns per pixel.
		/// </summary>
		private int superSampling = 1;
		/// <summary>
		/// Passed to lighting.CheckLighting and lighting.Trace. The default of -1 is forwarded as
		/// is.
		/// </summary>
		private int keyCode = -1;
		// 三角形群を囲む矩形
		private double top = double.MaxValue;
		/// <summary>
		/// Screen-space bounds in the 0..2 range, filled in during preprocessing. With no
		/// triangles, top stays at double.MaxValue, so the row bound test (top &lt;= dy) always
		/// fails and no generator ever indexes the empty fixedTriangle array.
		/// </summary>
		private double bottom = double.MinValue;
		private double left = double.MaxValue;
		private double right = double.MinValue;		// これが-inf(無限大のマイナス値)ならピクセル単位に解釈してはならない
		// 画像を使用しない時のここの色
		private Color c = Color.White;


		/// <summary>
		/// Texture-backed object. If texture is null, tex stays null and rendering falls back to
		/// the solid colour c, which defaults to white.
		/// </summary>
		public ScanlineRenderingObject(int w, int h, NBitmap texture, BlendMethod blend, int objCode, float weight) {
			// オブジェクト初期化
			this.width = w;
			this.height = h;
			if(texture != null) {
				this.twidth = texture.Width;
				this.theight = texture.Height;
				this.tex = texture;
			}
			this.method = blend;
			this.objectCode = objCode;
			this.frameWeight = weight;
			// addx and addy convert pixel indices to the 0..2 screen range. For example, w = 200
			// gives addx = 0.01, so pixel 150 maps to 1.5. A w or h of 0 is a double division and
			// yields infinity, not an exception.
			this.addx = 2.0 / w;
			this.addy = 2.0 / h;
			this.triangle = new List<Triangle>();
		}
		/// <summary>
		/// Solid-colour object. tex stays null, so every row comes from the NoImage generators
		/// filled with color.
		/// </summary>
		public ScanlineRenderingObject(int w, int h, Color color, BlendMethod blend, int objCode, float weight) {
			// オブジェクト初期化
			this.width = w;
			this.height = h;
			this.c = color;
			this.method = blend;
			this.objectCode = objCode;
			this.frameWeight = weight;
			this.addx = 2.0 / w;
			this.addy = 2.0 / h;
			this.triangle = new List<Triangle>();
		}
		/// <summary>
		/// Read by TryGetRenderingLine on every call, so changing it takes effect on the next row.
		/// </summary>
		public int SupreSampling {
			get {
				return this.superSampling;
			}
			set {
				this.superSampling = value;
			}
		}
		public int ObjectCode {
			get {
				return this.objectCode;
			}
		}
		public int KeyCode {
			get {
				return this.keyCode;
			}
			set {
				this.keyCode = value;
			}
		}
		public float Weight {
			get {
				return this.frameWeight;
			}
		}
		/// <summary>
		/// When true and a texture is present, rows use bilinear filtering; otherwise they use
		/// nearest-texel lookup.
		/// </summary>
		public bool Interpolation {
			get {
				return this.interpolation;
			}
			set {
				this.interpolation = value;
			}
		}
		/// <summary>
		/// Lighting is applied only when this is non-null and CheckLighting(KeyCode) returns true.
		/// The check happens when a row is requested.
		/// </summary>
		public LightingRayTrace Lighting {
			get {
				return lighting;
			}
			set {
				this.lighting = value;
				for(int i = 0; i < this.triangle.Count; i++) {

				}
			}
		}

		/// <summary>
		/// 矩形情報を指定するメソッド
		/// </summary>
		/// <param name="vertex">外周を回る順(左上,左下,右下,右上など)で指定する</param>
		/// <param name="model"></param>
		/// <param name="world"></param>
		/// <returns></returns>
		public bool SetRectangle(UVVertex[] vertex, Matrix4D model, Matrix4D world) {
			// Splits the quad into the fan (v1, v2, v3) and (v1, v3, v4), which is why the
			// vertices must go around the outline in order. The non-short-circuit | makes sure the
			// second half is still tried when the first is culled. The result is true if either
			// half was stored.
			if(!(this.preprocessed) && vertex.Length == 4) {
				UVVertex ver1 = vertex[0];
				UVVertex ver2 = vertex[1];
				UVVertex ver3 = vertex[2];
				UVVertex ver4 = vertex[3];
				bool f1 = this.SetTriangle(new UVVertex[] { ver1, ver2, ver3 }, model, world);
				return f1 | this.SetTriangle(new UVVertex[] { ver1, ver3, ver4 }, model, world);
			}
			return false;
		}

		/// <summary>
		/// 三角情報を指定するメソッド
		/// </summary>
		/// <param name="vertex"></param>
		/// <param name="model"></param>
		/// <param name="world"></param>
		/// <returns>三角形登録の成否</returns>
		public bool SetTriangle(UVVertex[] vertex, Matrix4D model, Matrix4D world) {
			// The clipped polygon comes back with three or four points, or null if it is entirely
			// in front of the near plane or fails the visibility count. Any other point count is
			// dropped with false.
			if(!this.preprocessed && vertex.Length == 3) {
				vertex = this.TransformVertex(vertex, model, world);

				if(vertex != null) {
					if(vertex.Length == 3) {
						// 3頂点で長方形にさわっているか
						if(Util.Min(vertex[0].Y, vertex[1].Y, vertex[2].Y) < 2.0) {
							// The four tests are an overlap check between the polygon's bounding
							// box and the screen square (0, 0) to (2, 2). For example, a triangle
							// with X values 2.1, 2.5 and 3.0 fails Min(X) < 2.0 and is discarded.
							if(Util.Max(vertex[0].Y, vertex[1].Y, vertex[2].Y) > 0.0) {
								if(Util.Min(vertex[0].X, vertex[1].X, vertex[2].X) < 2.0) {
									if(Util.Max(vertex[0].X, vertex[1].X, vertex[2].X) > 0.0) {
										triangle.Add(new Triangle(vertex[0], vertex[1], vertex[2]));
										return true;
									}
								}
							}
						}
					} else if(vertex.Length == 4) {
						// 4頂点で長方形にさわっているか
						if(Util.Min(vertex[0].Y, vertex[1].Y, vertex[2].Y, vertex[3].Y) < 2.0) {
							if(Util.Max(vertex[0].Y, vertex[1].Y, vertex[2].Y, vertex[3].Y) > 0.0) {
								if(Util.Min(vertex[0].X, vertex[1].X, vertex[2].X, vertex[3].X) < 2.0) {
									if(Util.Max(vertex[0].X, vertex[1].X, vertex[2].X, vertex[3].X) > 0.0) {
										// A four-point result, from one vertex being cut off at
										// the near plane, is fanned into two triangles sharing
										// vertex 0.
										triangle.Add(new Triangle(vertex[0], vertex[1], vertex[2]));
										triangle.Add(new Triangle(vertex[0], vertex[2], vertex[3]));
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A null argument is ignored, so an existing texture is never removed this way. The
		/// texture is read only when a row generator starts enumerating.
		/// </summary>
		public void SetTexture(NBitmap texture) {
			if(texture != null) {
				this.twidth = texture.Width;
				this.theight = texture.Height;
				this.tex = texture;
			}
		}

		/// <summary>
		/// yのライン
		/// </summary>
		/// <param name="y"></param>
		/// <param name="line"></param>
		/// <returns></returns>
		public bool TryGetRenderingLine(int y, out IEnumerable<RenderingPixel> line) {
			// Renders the row from column 0.
			return this.TryGetRenderingLine(y, 0, out line);
		}
		/// <summary>
		/// yのライン
		/// </summary>
		/// <param name="y"></param>
		/// <param name="x"></param>
		/// <param name="line"></param>
		/// <returns></returns>
		public bool TryGetRenderingLine(int y, int x, out IEnumerable<RenderingPixel> line) {
			// Preprocessing runs once. It takes the union of all triangle bounds and freezes the
			// list into fixedTriangle, so triangles added after this point are never drawn.
			if(!this.preprocessed) {
				for(int a = 0; a < triangle.Count; a++) {
					this.top = Util.Min(this.top, triangle[a].GetTop());
					this.bottom = Util.Max(this.bottom, triangle[a].GetBottom());
					this.left = Util.Min(this.left, triangle[a].GetLeft());
					this.right = Util.Max(this.right, triangle[a].GetRight());
				}
				// The generators read this snapshot, not the live list.
				this.fixedTriangle = this.triangle.ToArray();
				// 前処理終わり
				this.preprocessed = true;
			}

			// On true, line is a lazy sequence holding one pixel for each column from x to width -
			// 1. On false, line is null because the row misses the object's bounds.
			if(this.superSampling > 1) {
				return this.TryGetRenderingLineSuperSampling(y, x, out line);
			} else {
				return this.TryGetRenderingLineNonSuperSampling(y, x, out line);
			}
		}
		/// <summary>
		/// Returns a new array copied from the live list, so the caller cannot alter this object's
		/// triangles through it.
		/// </summary>
		public Triangle[] GetTriangles() {
			return this.triangle.ToArray();
		}

		/// <summary>
		/// 頂点を座標変換し、手前のクリッピング面で切り取る
		/// </summary>
		/// <param name="vertex"></param>
		/// <param name="model"></param>
		/// <param name="world"></param>
		/// <returns></returns>
		private UVVertex[] TransformVertex(UVVertex[] vertex, Matrix4D model, Matrix4D world) {
			// Counts vertices rejected by a test. It is reused for the near-plane count and then
			// for the post-projection visibility count.
			int hide = 0;	// 非表示フラグ
			Matrix4D mat = null;

			// モデル座標変換（まだ持ち越される）
			mat = model;
			List<UVVertex> p = new List<UVVertex>(vertex.Length);
			for(int i = 0; i < vertex.Length; i++) {
				UVVertex obj = vertex[i];
				// Multiplies the homogeneous point as a row vector, v' = v · M, so column j of the
				// matrix produces component j. U and V pass through unchanged.
				obj = new UVVertex(
					mat[0, 0] * obj.X + mat[1, 0] * obj.Y + mat[2, 0] * obj.Z + mat[3, 0] * obj.W,
					mat[0, 1] * obj.X + mat[1, 1] * obj.Y + mat[2, 1] * obj.Z + mat[3, 1] * obj.W,
					mat[0, 2] * obj.X + mat[1, 2] * obj.Y + mat[2, 2] * obj.Z + mat[3, 2] * obj.W,
					mat[0, 3] * obj.X + mat[1, 3] * obj.Y + mat[2, 3] * obj.Z + mat[3, 3] * obj.W,
					obj.U, obj.V);
				p.Add(obj);
				// Vertices with Z > -NearZ lie on the camera side of the near plane and will be
				// cut away.
				if(obj.Z > -NearZ) {
					// クリッピング判定
					hide++;
				}
			}
			// If every vertex is in front of the plane, nothing remains to draw.
			if(hide >= vertex.Length) {
				return null;	// 完全見えなしないし登録しない
			}
			// p now holds the model-space points, and is cleared so that it can collect the
			// clipped polygon.
			vertex = p.ToArray();
			p.Clear();

			// True when the previous vertex was itself cut away. In that case the edge coming into
			// this vertex has already been handled by the previous vertex's outgoing-edge step,
			// and is skipped.
			bool bb = false;
			for(int i = 0; i < vertex.Length; i++) {
				// Vertices behind the plane are kept as they are.
				if(vertex[i].Z <= -NearZ) {
					// クリッピング面の奥であるなら登録
					p.Add(vertex[i]);
					bb = false;
				} else {
					// クリッピング面と交わる地点
					UVVertex a = vertex[i];
					UVVertex b = null;
					Vertex d = default(Vertex);
					double e = 0.0;

					// 始点がクリッピング面より手前
					if(bb == false) {
						// 登録しようとしている頂点が三角ポリゴンの最後の頂点のとき始点の頂点は先頭にある
						if(i - 1 < 0) {
							// For i = 0 the incoming edge wraps around from the last vertex.
							b = vertex[vertex.Length - 1];
						} else {
							b = vertex[i - 1];
						}
						// d runs from the cut vertex a to its neighbour b.
						d = new Vertex(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
						// The product of a and b's offsets along nZ is at most Epsilon when the
						// edge is taken to cross the plane, and only then is a cut point made.
						if(nZ.DotProduct(new Vertex(a.X, a.Y, a.Z - NearZ)) *
							nZ.DotProduct(new Vertex(b.X, b.Y, b.Z - NearZ)) <= Epsilon) {
							e = nZ.DotProduct(d);
							// f is the fraction along a→b where Z reaches -NearZ: (NearZ + a.Z) /
							// (a.Z - b.Z). For example, a.Z = 1 and b.Z = -3 give f ≈ 0.25 and a
							// new Z of 1 - 4 × 0.25 ≈ 0.
							double f = (NearZ - nZ.DotProduct(a.Vertex)) / e;
							// U and V are interpolated by the same fraction, so the texture stays
							// attached along the cut edge.
							p.Add(new UVVertex(a.X + d.X * f,
												a.Y + d.Y * f,
												a.Z + d.Z * f,
												a.U + (b.U - a.U) * f,
												a.V + (b.V - a.V) * f));
						}
					}

					// 終点がクリッピング面より手前
					b = vertex[(i + 1) % vertex.Length];
					// Outgoing edge to the next vertex, with wrap-around, so each cut vertex is
					// replaced by up to two points on the plane.
					d = new Vertex(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
					e = nZ.DotProduct(d);
					if(nZ.DotProduct(new Vertex(a.X, a.Y, a.Z - NearZ)) *
						nZ.DotProduct(new Vertex(b.X, b.Y, b.Z - NearZ)) <= Epsilon) {
						double f = (NearZ - nZ.DotProduct(a.Vertex)) / e;
						p.Add(new UVVertex(a.X + d.X * f,
											a.Y + d.Y * f,
											a.Z + d.Z * f,
											a.U + (b.U - a.U) * f,
											a.V + (b.V - a.V) * f));
					}

					// 頂点登録終了済み
					bb = true;
				}
			}
			// A triangle with one vertex cut off becomes four points here, and one with two
			// vertices cut off becomes three.
			vertex = p.ToArray();
			hide = 0;

			// ワールド座標変換
			mat = world;
			// The world matrix and perspective divide run only on the clipped points, so no point
			// reaching the divide is in front of the near plane.
			for(int i = 0; i < vertex.Length; i++) {
				UVVertex obj = vertex[i];
				obj = new UVVertex(
					mat[0, 0] * obj.X + mat[1, 0] * obj.Y + mat[2, 0] * obj.Z + mat[3, 0] * obj.W,
					mat[0, 1] * obj.X + mat[1, 1] * obj.Y + mat[2, 1] * obj.Z + mat[3, 1] * obj.W,
					mat[0, 2] * obj.X + mat[1, 2] * obj.Y + mat[2, 2] * obj.Z + mat[3, 2] * obj.W,
					mat[0, 3] * obj.X + mat[1, 3] * obj.Y + mat[2, 3] * obj.Z + mat[3, 3] * obj.W,
					obj.U, obj.V);
				// カメラ座標変換後透視投影変換
				obj.W = Util.Abs(obj.W);
				// |W| is clamped to Epsilon so that the divide below never divides by zero.
				if(obj.W <= Epsilon) {
					obj.W = Epsilon;
				}
				obj.X = obj.X / obj.W;
				obj.Y = obj.Y / obj.W;
				obj.Z = obj.Z / obj.W;
				// 可視判定
				if(obj.Z < ToleranceZ || obj.Z > -ToleranceZ) {
					// This counts a vertex when its projected Z is below -1 or above 1, using
					// ToleranceZ = -1.0. The polygon is discarded only if every vertex is counted.
					hide++;
				}
				// Shifts X and Y from -1..1 to 0..2 to match the pixel mapping, and stores 1/W,
				// U/W and V/W so that triangles can interpolate texture coordinates with
				// perspective correction.
				vertex[i] = new UVVertex(obj.X + 1.0, obj.Y + 1.0, obj.Z, 1.0 / obj.W, obj.U / obj.W, obj.V / obj.W);
			}

			// 非表示にするか、描画情報を返すか場合分け
			if(hide < vertex.Length) {
				// A null result tells SetTriangle to register nothing.
				return vertex;
			}
			return null;
		}

		/// <summary>
		/// スーパーサンプリング指定がない場合
		/// </summary>
		/// <param name="y"></param>
		/// <param name="x"></param>
		/// <param name="line"></param>
		private bool TryGetRenderingLineNonSuperSampling(int y, int x, out IEnumerable<RenderingPixel> line) {
			// 座標の正規化定数
			double dy = y * this.addy;
			// dy and dx are the row and starting column in the 0..2 screen range.
			double dx = x * this.addx;

			// この長方形のboundに引っかかっているか
			if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
				// 画像（無地もあり）
				if(this.tex != null) {
					// Six generators cover texture versus solid colour, bilinear versus nearest,
					// and lit versus unlit. Each walks the full width from column x.
					if(this.interpolation) {
						// バイリニア補間＋鏡面反射
						if(this.lighting != null && this.lighting.CheckLighting(keyCode)) {
							// The generator is lazy. Texture data, lighting and triangle hits are
							// evaluated only as the caller enumerates, not here.
							line = this.GetRenderingLineInterpolationAndLighting(dy, dx, x, this.width);
						} else {
							line = this.GetRenderingLineInterpolation(dy, dx, x, this.width);
						}
					} else {
						// 補間なし＋鏡面反射
						if(this.lighting != null && this.lighting.CheckLighting(keyCode)) {
							line = this.GetRenderingLineNonInterpolationAndLighting(dy, dx, x, this.width);
						} else {
							line = this.GetRenderingLineNonInterpolation(dy, dx, x, this.width);
						}
					}
				} else {
					// 塗りつぶし＋鏡面反射
					if(this.lighting != null && this.lighting.CheckLighting(keyCode)) {
						line = this.GetRenderingLineNoImageAndLighting(dy, dx, x, this.width);
					} else {
						line = this.GetRenderingLineNoImage(dy, dx, x, this.width);
					}
				}
				// The row is within the vertical bounds and dx is not past the right edge; pixels
				// left of the object still come back as NullPixel.
				return true;
			} else {
				// out parameters must be assigned, so the miss case sets null explicitly.
				line = null;
				return false;
			}
		}

		/// <summary>
		/// スーパーサンプリング指定がある場合
		/// </summary>
		/// <param name="y"></param>
		/// <param name="x"></param>
		/// <param name="line"></param>
		private bool TryGetRenderingLineSuperSampling(int y, int x, out IEnumerable<RenderingPixel> line) {
			// Counts sub-rows that hit the bounds. Only those get a generator, and missed ones
			// stay null in line1.
			int enableRendering = 0;
			// Height of a sub-row. For example, height = 100 and superSampling = 2 give 0.01, half
			// of addy.
			double deltay = 2.0 / (this.height * superSampling);	// スーパーサンプリングの各線の高さ
			// dy starts at the top of the output row and advances by deltay once per sub-row,
			// whether or not that sub-row hits.
			double dy = y * this.addy;	// 上限から画素定数倍した長さ
			double dx = x * this.addx;	// 左限から画素定数倍した長さ
			// Holds one lazy sequence per sub-row, indexed by sub-row.
			IEnumerable<RenderingPixel>[] line1 = new IEnumerable<RenderingPixel>[superSampling];

			// The branch structure matches the plain path, but each sub-row is rendered at width ×
			// superSampling, giving superSampling horizontal samples per output pixel.
			if(this.tex != null) {
				if(this.interpolation) {
					// バイリニア補間＋鏡面反射
					if(this.lighting != null && lighting.CheckLighting(keyCode)) {
						// Each branch runs the same sub-row loop and differs only in the generator
						// it calls.
						for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
							if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
								// With w = width × superSampling, the generator steps by deltax =
								// 2 / (width × superSampling). For example, width = 100 and
								// superSampling = 2 give steps of 0.01, two per 0.02-wide output
								// pixel.
								line1[dividespy] = this.GetRenderingLineInterpolationAndLighting(dy, dx, x, this.width * this.superSampling);
								enableRendering++;
							}
							// This advance is outside the bound check, so skipped sub-rows still
							// move dy on.
							dy = dy + deltay;
						}
					} else {
						for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
							if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
								line1[dividespy] = this.GetRenderingLineInterpolation(dy, dx, x, this.width * this.superSampling);
								enableRendering++;
							}
							dy = dy + deltay;
						}
					}
				} else {
					// 補間なし＋鏡面反射
					if(this.lighting != null && lighting.CheckLighting(keyCode)) {
						for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
							if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
								line1[dividespy] = this.GetRenderingLineNonInterpolationAndLighting(dy, dx, x, this.width * this.superSampling);
								enableRendering++;
							}
							dy = dy + deltay;
						}
					} else {
						for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
							if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
								line1[dividespy] = this.GetRenderingLineNonInterpolation(dy, dx, x, this.width * this.superSampling);
								enableRendering++;
							}
							dy = dy + deltay;
						}
					}
				}
			} else {
				// 塗りつぶし＋鏡面反射
				if(this.lighting != null && lighting.CheckLighting(keyCode)) {
					for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
						if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
							line1[dividespy] = this.GetRenderingLineNoImageAndLighting(dy, dx, x, this.width * this.superSampling);
							enableRendering++;
						}
						dy = dy + deltay;
					}
				} else {
					for(int dividespy = 0; dividespy < this.superSampling; dividespy++) {
						if(this.top <= dy && this.bottom >= dy && this.right >= dx) {
							line1[dividespy] = this.GetRenderingLineNoImage(dy, dx, x, this.width * this.superSampling);
							enableRendering++;
						}
						dy = dy + deltay;
					}
				}
			}

			// At least one sub-row had geometry, so the averaged row is built. Otherwise the whole
			// row is reported as a miss.
			if(enableRendering > 0) {
				// rate is superSampling, used by the averager as the per-axis sample count.
				line = this.GetRenderingLineSuperSampling(line1, x, this.superSampling);
				return true;
			} else {
				line = null;
				return false;
			}
		}

		/// <summary>
		/// Merges the sub-row sequences into one output row. For each output pixel it takes rate
		/// consecutive samples from every non-null sub-row and averages them. It yields one pixel
		/// for each column from sx to width - 1.
		/// </summary>
		private IEnumerable<RenderingPixel> GetRenderingLineSuperSampling(IEnumerable<RenderingPixel>[] line, int sx, int rate) {
			// This single instance is reused for every yield, so its values change on the next
			// MoveNext. Consumers must read or copy it before advancing.
			RenderingPixel p = new RenderingPixel();
			p.BlendMethod = this.method;
			p.ObjectCode = objectCode;
			p.Weight = frameWeight;
			// とりあえず合成できるかどうかでしか有効な座標かどうか判定できないのでその方向で

			// 他の行を同時に描画しないと処理できないので、ここから低速化する
			List<IEnumerator<RenderingPixel>> l = new List<IEnumerator<RenderingPixel>>(line.Length);
			// Null sub-rows get no enumerator, so gens can be shorter than the sample grid.
			for(int j = 0; j < line.Length; j++) {

				if(line[j] != null) {
					l.Add(line[j].GetEnumerator());
				}
			}
			// Each sub-row generator yields width × rate - sx samples, and this loop consumes
			// (width - sx) × rate of them, which is never more.
			IEnumerator<RenderingPixel>[] gens = l.ToArray();
			for(int x = sx; x < this.width; x++) {
				double dp = 0.0;
				// xm is the full sample count per pixel. With rate = 2 it is 4, whether or not
				// every sub-row is present.
				int r = 0, g = 0, b = 0, a = 0, cm = 0, xm = rate * rate;
				// The outer loop takes rate horizontal samples. The inner loop advances every
				// sub-row once per sample, so each generator moves in step with the output column.
				for(int i = 0; i < this.superSampling; i++) {
					for(int j = 0; j < gens.Length; j++) {
						gens[j].MoveNext();
						RenderingPixel lpix = gens[j].Current;
						// Only real samples add to colour, depth and the hit count cm.
						if(!object.ReferenceEquals(lpix, NullPixel)) {
							r = r + lpix.R;
							g = g + lpix.G;
							b = b + lpix.B;
							a = a + lpix.A;
							dp = dp + lpix.Depth;
							cm++;
						}
					}
				}
				if(cm > 0) {
					// スーパーサンプリングでもバラツキで有効ピクセルが出る場合があるので
					p.Depth = dp / cm;
					// Colour and depth are averaged over hit samples only, so partial coverage
					// does not darken the edge colour.
					p.R = (byte)(r / (cm));
					p.G = (byte)(g / (cm));
					p.B = (byte)(b / (cm));
					// Alpha is divided by all samples, so coverage becomes transparency. For
					// example, with rate = 2 and three of four samples at alpha 255, A = 765 / 4 =
					// 191.
					p.A = (byte)(a / (xm));
					// This is the shared p object, overwritten for the next column.
					yield return p;
				} else {
					// 有効な座標ではない場合
					yield return NullPixel;
				}
			}
			// Releases the sub-row iterators once the row is finished. This runs only if the
			// caller enumerates to the end.
			foreach(var gen in gens) {
				gen.Dispose();
			}
		}

		/// <summary>
		/// 単色の長方形を表示するイテレータメソッド
		/// </summary>
		/// <param name="dy">長方形の上端からの距離</param>
		/// <param name="dx">長方形の左端からの距離</param>
		/// <param name="sx">出力する画像上のx地点</param>
		/// <param name="w">出力する画像上の出力幅（最大更新する場合は、現在のwidthプロパティの値）</param>
		/// <returns>出力した画像を一列のRenderingPixelとしてyieldで順次返す</returns>
		private IEnumerable<RenderingPixel> GetRenderingLineNoImage(double dy, double dx, int sx, int w) {
			// Index of the last triangle hit. Neighbouring pixels usually hit the same triangle,
			// so it is traced first.
			int current = 0;	// 直前に当たった三角形
			// The step per column in the 0..2 range. For example, w = 200 gives 0.01.
			double deltax = 2.0 / w;	// 一度に進む長さ
			// The pixel is created once with colour c, and only its depth changes afterwards.
			// Every yield returns this same object.
			RenderingPixel p = new RenderingPixel(c, 0.0, method, this.objectCode, this.frameWeight);	// 結果格納オブジェクト
			Intersect inter = new Intersect();	// ワーク

			// Yields w - sx pixels. dx advances at the bottom of every iteration, including
			// NullPixel iterations, so it always matches the column x.
			for(int x = sx; x < w; x++) {
				// Only the horizontal bound is checked per pixel; the vertical bound was checked
				// once for the row.
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					// A depth of ClipZ or less means a miss. The remaining triangles are then
					// tried once round in order, starting after current.
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							// inter is overwritten by each trace. If none hit, it keeps the last
							// miss, and the test below yields NullPixel.
							this.fixedTriangle[i].Trace(dx, dy, inter);
							// The first hit wins and becomes the new current. Triangles after it
							// are not traced, so overlapping triangles are not depth-sorted here.
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					// A hit whose U or V falls outside 0..1 is also treated as empty, so the fill
					// stops at the texture-coordinate edge.
					if(inter.Depth <= ClipZ || inter.U < 0.0 || inter.U > 1.0 || inter.V < 0.0 || inter.V > 1.0) {
						// 何にも投影されていないときに透明色を挿入する
						yield return NullPixel;
					} else {
						// 色と深度の設定
						p.Depth = inter.Depth;
						// Each yield returns the same object.
						yield return p;
					}
				} else {
					yield return NullPixel;
				}

				// The step is additive, so floating-point error builds up slowly across the row.
				dx = dx + deltax;
			}
		}
		/// <summary>
		/// 画像連結＋非補間
		/// </summary>
		/// <param name="dy"></param>
		/// <param name="dx"></param>
		/// <param name="sx"></param>
		/// <param name="w"></param>
		/// <returns></returns>
		private IEnumerable<RenderingPixel> GetRenderingLineNonInterpolation(double dy, double dx, int sx, int w) {
			// The triangle search, bounds check and stepping below match GetRenderingLineNoImage;
			// only the colour source differs.
			int current = 0;	// 直前に当たった三角形
			double deltax = 2.0 / w;	// 一度に進む長さ
			// The texel bytes are read once per row, in B, G, R, A order, 4 bytes per texel, row
			// by row.
			byte[] ctexData = this.tex.GetData();	// BitmapからGetPixelを呼ぶと引数が重すぎるので事前に予測する
			// One shared instance, rewritten and yielded for each hit pixel.
			RenderingPixel p = new RenderingPixel();	// 結果格納オブジェクト
			p.BlendMethod = this.method;
			p.ObjectCode = objectCode;
			p.Weight = frameWeight;
			Intersect inter = new Intersect();	// ワーク
			int texData_x;
			int texData_y;

			// Yields w - sx pixels.
			for(int x = sx; x < w; x++) {
				// Only the horizontal bound is checked per pixel.
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					// On a miss at current, the remaining triangles are tried once round.
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							this.fixedTriangle[i].Trace(dx, dy, inter);
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					// テクスチャ貼り付け範囲中の計算
					if(inter.Depth <= ClipZ) {
						// 深度が不正な値の場合透過ピクセルを返す
						yield return NullPixel;
					} else {
						// 深度が正当な値ならテクスチャのマッピングを見る有効座標か判定
						texData_x = Util.Floor(inter.U * this.twidth);
						// Nearest texel: floor of V × theight selects the row. For example, V =
						// 0.25 with theight = 16 gives row 4.
						texData_y = Util.Floor(inter.V * this.theight);
						// Coordinates outside the texture, from U or V outside 0..1, give a
						// transparent pixel.
						if(texData_x > -1 && texData_x < this.twidth && texData_y > -1 && texData_y < this.theight) {
							// 有効座標
							int texData_cidx = (texData_y * this.twidth + texData_x) * 4;
							// The byte offset is (row × twidth + column) × 4. For example, row 4,
							// column 32 of a 64-wide texture is offset 1152.
							p.B = ctexData[texData_cidx + 0x00];
							p.G = ctexData[texData_cidx + 0x01];
							p.R = ctexData[texData_cidx + 0x02];
							p.A = ctexData[texData_cidx + 0x03];
							p.Depth = inter.Depth;
							// The same object is reused for the next column.
							yield return p;
						} else {
							yield return NullPixel;
						}
					}
				} else {
					yield return NullPixel;
				}

				// dx moves on whether or not the pixel was drawn.
				dx = dx + deltax;
			}
		}
		/// <summary>
		/// 画像連結＋バイリニア補間
		/// </summary>
		/// <param name="dy"></param>
		/// <param name="dx"></param>
		/// <param name="sx"></param>
		/// <param name="w"></param>
		/// <returns></returns>
		private IEnumerable<RenderingPixel> GetRenderingLineInterpolation(double dy, double dx, int sx, int w) {
			// Same triangle search as the other generators. The texel lookup differs: it blends a
			// 2×2 block in 1/256 fixed point.
			int current = 0;	// 直前に当たった三角形
			double deltax = 2.0 / w;	// 一度に進む長さ
			byte[] ctexData = this.tex.GetData();	// BitmapからGetPixelを呼ぶと引数が重すぎるので事前に予測する
			RenderingPixel p = new RenderingPixel();	// 結果格納オブジェクト
			p.BlendMethod = this.method;
			p.ObjectCode = objectCode;
			p.Weight = frameWeight;
			Intersect inter = new Intersect();	// ワーク
			double texData_tx;
			double texData_ty;
			int texData_x;
			int texData_y;
			// バイリニア補間
			uint blx, bly;
			// Each neighbour texel is held as alpha, red, green and blue.
			uint bla, blr, blg, blb;
			uint bra, brr, brg, brb;
			uint tla, tlr, tlg, tlb;
			uint tra, trr, trg, trb;
			uint ai, bi, d;

			// Yields w - sx pixels.
			for(int x = sx; x < w; x++) {
				// Only the horizontal bound is checked per pixel.
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							this.fixedTriangle[i].Trace(dx, dy, inter);
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					// テクスチャ貼り付け範囲中の計算
					if(inter.Depth <= ClipZ) {
						// 深度が不正な値の場合透過ピクセルを返す
						yield return NullPixel;
					} else {
						// 深度が正当な値ならテクスチャのマッピングを見る有効座標か判定
						texData_tx = inter.U * this.twidth;
						// Continuous texel coordinates. Their integer part picks the top-left
						// texel of the 2×2 block and the fraction sets the weights.
						texData_ty = inter.V * this.theight;
						// Floor, not truncation, so a coordinate of -0.5 gives -1, the border
						// column.
						texData_x = Util.Floor(texData_tx);
						texData_y = Util.Floor(texData_ty);
						// 有効座標(ここからバイリニア補間が変わる)
						if(texData_x > -2 && texData_x < this.twidth && texData_y > -2 && texData_y < this.theight) {
							// For the border values x = -1 or y = -1 this offset is negative. The
							// branches below add +4 or a row stride before reading, so no negative
							// index is read. For example, x = y = -1 gives (-twidth - 1) × 4, then
							// +4, then + twidth × 4 = 0.
							int texData_cidx = (texData_y * this.twidth + texData_x) * 4;
							// Fractional weights in 1/256. For example, texData_tx = 10.5 gives
							// blx = 128.
							blx = (uint)((texData_tx - texData_x) * 0x100);
							bly = (uint)((texData_ty - texData_y) * 0x100);
							// (x, y)の画素
							bla = 0x000000;
							// Neighbours outside the texture default to alpha 0 with colour 255.
							// Since the colour sums below are weighted by alpha, they add nothing
							// to colour and only lower the final alpha.
							blr = 0x0000ff;
							blg = 0x0000ff;
							blb = 0x0000ff;
							// (x + 1, y)の画素
							bra = 0x000000;
							brr = 0x0000ff;
							brg = 0x0000ff;
							brb = 0x0000ff;
							// (x, y + 1)の画素
							tla = 0x000000;
							tlr = 0x0000ff;
							tlg = 0x0000ff;
							tlb = 0x0000ff;
							// (x + 1, y + 1)の画素
							tra = 0x000000;
							trr = 0x0000ff;
							trg = 0x0000ff;
							trb = 0x0000ff;
							// 範囲判定
							if(texData_x > -1) {
								// texData_x is from 0 to twidth - 2, so both the x and x + 1
								// columns exist.
								if(texData_x < this.twidth - 1) {
									// 真ん中にある場合
									if(texData_y > -1) {
										// Row y is inside the texture: read (x, y) and (x + 1, y).
										bla = ctexData[texData_cidx + 0x03];
										blr = ctexData[texData_cidx + 0x02];
										blg = ctexData[texData_cidx + 0x01];
										blb = ctexData[texData_cidx + 0x00];
										// +4 moves one texel right.
										texData_cidx = texData_cidx + 4;
										bra = ctexData[texData_cidx + 0x03];
										brr = ctexData[texData_cidx + 0x02];
										brg = ctexData[texData_cidx + 0x01];
										brb = ctexData[texData_cidx + 0x00];
										// Row y + 1 is read only when it exists. On the last row
										// the (x, y + 1) and (x + 1, y + 1) texels keep their
										// transparent defaults.
										if(texData_y < this.theight - 1) {
											// Adding one row stride moves to (x + 1, y + 1). The
											// -4 below then moves back to (x, y + 1).
											texData_cidx = texData_cidx + this.twidth * 4;
											tra = ctexData[texData_cidx + 0x03];
											trr = ctexData[texData_cidx + 0x02];
											trg = ctexData[texData_cidx + 0x01];
											trb = ctexData[texData_cidx + 0x00];
											texData_cidx = texData_cidx - 4;
											tla = ctexData[texData_cidx + 0x03];
											tlr = ctexData[texData_cidx + 0x02];
											tlg = ctexData[texData_cidx + 0x01];
											tlb = ctexData[texData_cidx + 0x00];
										}
									} else {
										// y = -1: only row 0, the y + 1 row, lies inside, so only
										// the t* texels are read.
										texData_cidx = texData_cidx + this.twidth * 4;
										tla = ctexData[texData_cidx + 0x03];
										tlr = ctexData[texData_cidx + 0x02];
										tlg = ctexData[texData_cidx + 0x01];
										tlb = ctexData[texData_cidx + 0x00];
										texData_cidx = texData_cidx + 4;
										tra = ctexData[texData_cidx + 0x03];
										trr = ctexData[texData_cidx + 0x02];
										trg = ctexData[texData_cidx + 0x01];
										trb = ctexData[texData_cidx + 0x00];
									}
								} else {
									// 右端の場合
									if(texData_y > -1) {
										// texData_x is twidth - 1: only the x column exists, and
										// the x + 1 texels stay transparent.
										bla = ctexData[texData_cidx + 0x03];
										blr = ctexData[texData_cidx + 0x02];
										blg = ctexData[texData_cidx + 0x01];
										blb = ctexData[texData_cidx + 0x00];
										// The y + 1 row is read only when it exists.
										if(texData_y < this.theight - 1) {
											texData_cidx = texData_cidx + this.twidth * 4;
											tla = ctexData[texData_cidx + 0x03];
											tlr = ctexData[texData_cidx + 0x02];
											tlg = ctexData[texData_cidx + 0x01];
											tlb = ctexData[texData_cidx + 0x00];
										}
									} else {
										// y = -1 on the right edge: only (x, 0) is read.
										texData_cidx = texData_cidx + this.twidth * 4;
										tla = ctexData[texData_cidx + 0x03];
										tlr = ctexData[texData_cidx + 0x02];
										tlg = ctexData[texData_cidx + 0x01];
										tlb = ctexData[texData_cidx + 0x00];
									}
								}
							} else {
								// 左端の場合
								texData_cidx = texData_cidx + 4;
								// texData_x is -1: the offset was moved +4 to column 0, so only
								// the right-hand (x + 1) texels are read.
								if(texData_y > -1) {
									bra = ctexData[texData_cidx + 0x03];
									brr = ctexData[texData_cidx + 0x02];
									brg = ctexData[texData_cidx + 0x01];
									brb = ctexData[texData_cidx + 0x00];
									if(texData_y < this.theight - 1) {
										// One row stride down to (0, y + 1).
										texData_cidx = texData_cidx + this.twidth * 4;
										tra = ctexData[texData_cidx + 0x03];
										trr = ctexData[texData_cidx + 0x02];
										trg = ctexData[texData_cidx + 0x01];
										trb = ctexData[texData_cidx + 0x00];
									}
								} else {
									// Corner x = y = -1: the offset reaches 0, texel (0, 0), which
									// is the only sample.
									texData_cidx = texData_cidx + this.twidth * 4;
									tra = ctexData[texData_cidx + 0x03];
									trr = ctexData[texData_cidx + 0x02];
									trg = ctexData[texData_cidx + 0x01];
									trb = ctexData[texData_cidx + 0x00];
								}
							}
							// バイリニア補間
							ai = 0x100 - blx;
							// ai, bi, blx and bly each lie in 0..256. The four products ai×bi,
							// blx×bi, ai×bly and blx×bly always sum to 65536.
							bi = 0x100 - bly;
							// アルファとベースカラーの合成
							d = ai * (bi * bla + bly * tla) + blx * (bi * bra + bly * tra);
							// d is the weight-times-alpha sum, at most 65536 × 255. Pixels with d
							// of 0x7FFF or less come out as transparent NullPixel.
							if(d > 0x007FFF) {
								// Colour is the alpha-weighted average of the four texels. The
								// largest numerator, 65536 × 255 × 255 = 4261478400, still fits in
								// uint. For example, blx = 128, bly = 0, (x, y) opaque and (x + 1,
								// y) transparent give B = blb.
								p.B = (byte)((ai * (bi * blb * bla + bly * tlb * tla) + blx * (bi * brb * bra + bly * trb * tra)) / d);
								p.G = (byte)((ai * (bi * blg * bla + bly * tlg * tla) + blx * (bi * brg * bra + bly * trg * tra)) / d);
								p.R = (byte)((ai * (bi * blr * bla + bly * tlr * tla) + blx * (bi * brr * bra + bly * trr * tra)) / d);
								// In the same example, d = 128 × 256 × 255 = 8355840, so A = 127,
								// half coverage.
								p.A = (byte)(d >> 16);	// 重み(2^16)の分を16bit右シフトして戻す
								p.Depth = inter.Depth;
								// The same object is reused for the next column.
								yield return p;
							} else {
								// 非有効なので透明画素を返す
								yield return NullPixel;
							}
						} else {
							yield return NullPixel;
						}
					}
				} else {
					yield return NullPixel;
				}

				dx = dx + deltax;
			}
		}

		/// <summary>
		/// Same as GetRenderingLineNoImage, except that each hit pixel's colour is passed through
		/// lighting before it is yielded.
		/// </summary>
		private IEnumerable<RenderingPixel> GetRenderingLineNoImageAndLighting(double dy, double dx, int sx, int w) {
			int current = 0;	// 直前に当たった三角形
			double deltax = 2.0 / w;	// 一度に進む長さ
			RenderingPixel p = new RenderingPixel(c, 0.0, method, this.objectCode, this.frameWeight);	// 結果格納オブジェクト
			Intersect inter = new Intersect();	// ワーク

			for(int x = sx; x < w; x++) {
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							this.fixedTriangle[i].Trace(dx, dy, inter);
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					if(inter.Depth <= ClipZ || inter.U < 0.0 || inter.U > 1.0 || inter.V < 0.0 || inter.V > 1.0) {
						// 何にも投影されていないときに透明色を挿入する
						yield return NullPixel;
					} else {
						// The colour is copied into a new 4-byte B, G, R, A array for each pixel.
						// lighting.Trace receives that array, and the result is read back from it.
						byte[] uvColor = new byte[4];
						uvColor[0] = this.c.B;
						uvColor[1] = this.c.G;
						uvColor[2] = this.c.R;
						uvColor[3] = this.c.A;
						// The lighting point is (dx, dy, inter.W): screen position plus the W
						// value returned by the triangle trace. inter.NormalSign, U and V are
						// passed along with KeyCode.
						this.lighting.Trace(new Vertex(dx, dy, inter.W), inter.NormalSign, inter.U, inter.V, this.keyCode, uvColor);

						// ライティング結果の色と深度の設定
						p.A = uvColor[3];
						p.B = uvColor[0];
						p.G = uvColor[1];
						p.R = uvColor[2];
						p.Depth = inter.Depth;
						yield return p;
					}
				} else {
					yield return NullPixel;
				}

				dx = dx + deltax;
			}
		}
		/// <summary>
		/// Nearest-texel lookup as in GetRenderingLineNonInterpolation, with the texel colour then
		/// passed through lighting.
		/// </summary>
		private IEnumerable<RenderingPixel> GetRenderingLineNonInterpolationAndLighting(double dy, double dx, int sx, int w) {
			int current = 0;	// 直前に当たった三角形
			double deltax = 2.0 / w;	// 一度に進む長さ
			byte[] ctexData = this.tex.GetData();	// BitmapからGetPixelを呼ぶと引数が重すぎるので事前に予測する
			RenderingPixel p = new RenderingPixel();	// 結果格納オブジェクト
			p.BlendMethod = this.method;
			p.ObjectCode = objectCode;
			p.Weight = frameWeight;
			Intersect inter = new Intersect();	// ワーク
			int texData_x;
			int texData_y;

			for(int x = sx; x < w; x++) {
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							this.fixedTriangle[i].Trace(dx, dy, inter);
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					// テクスチャ貼り付け範囲中の計算
					if(inter.Depth <= ClipZ) {
						// 深度が不正な値の場合透過ピクセルを返す
						yield return NullPixel;
					} else {
						// 深度が正当な値ならテクスチャのマッピングを見る有効座標か判定
						texData_x = Util.Floor(inter.U * this.twidth);
						texData_y = Util.Floor(inter.V * this.theight);
						if(texData_x > -1 && texData_x < this.twidth && texData_y > -1 && texData_y < this.theight) {
							// 有効座標
							int texData_cidx = (texData_y * this.twidth + texData_x) * 4;
							// A fresh array per pixel holds the texel's B, G, R, A bytes for
							// lighting.Trace, which works on it in place.
							byte[] uvColor = new byte[4];
							uvColor[0] = ctexData[texData_cidx + 0x00];
							uvColor[1] = ctexData[texData_cidx + 0x01];
							uvColor[2] = ctexData[texData_cidx + 0x02];
							uvColor[3] = ctexData[texData_cidx + 0x03];
							// Lighting sees the unfiltered texel colour at the traced point.
							this.lighting.Trace(new Vertex(dx, dy, inter.W), inter.NormalSign, inter.U, inter.V, keyCode, uvColor);

							// ライティング結果の色を設定する
							p.A = uvColor[3];
							p.B = uvColor[0];
							p.G = uvColor[1];
							p.R = uvColor[2];
							p.Depth = inter.Depth;
							yield return p;
						} else {
							yield return NullPixel;
						}
					}
				} else {
					yield return NullPixel;
				}

				dx = dx + deltax;
			}
		}
		/// <summary>
		/// Bilinear lookup as in GetRenderingLineInterpolation, then lighting on the filtered
		/// colour. The indexing, border handling and fixed-point maths are repeated here, so a
		/// change to one must be mirrored in the other.
		/// </summary>
		private IEnumerable<RenderingPixel> GetRenderingLineInterpolationAndLighting(double dy, double dx, int sx, int w) {
			int current = 0;	// 直前に当たった三角形
			double deltax = 2.0 / w;	// 一度に進む長さ
			byte[] ctexData = this.tex.GetData();	// BitmapからGetPixelを呼ぶと引数が重すぎるので事前に予測する
			RenderingPixel p = new RenderingPixel();	// 結果格納オブジェクト
			p.BlendMethod = this.method;
			p.ObjectCode = objectCode;
			p.Weight = frameWeight;
			Intersect inter = new Intersect();	// ワーク
			double texData_tx;
			double texData_ty;
			int texData_x;
			int texData_y;
			// バイリニア補間
			uint blx, bly;
			uint bla, blr, blg, blb;
			uint bra, brr, brg, brb;
			uint tla, tlr, tlg, tlb;
			uint tra, trr, trg, trb;
			uint ai, bi, d;

			for(int x = sx; x < w; x++) {
				if(this.left <= dx && this.right >= dx) {
					// この長方形に触れている時だけ演算をする
					this.fixedTriangle[current].Trace(dx, dy, inter);
					if(inter.Depth <= ClipZ) {
						// 衝突ポリゴンと深度の取得
						for(int i = (current + 1) % this.fixedTriangle.Length; i != current; i = (i + 1) % this.fixedTriangle.Length) {
							this.fixedTriangle[i].Trace(dx, dy, inter);
							if(inter.Depth > ClipZ) {
								current = i;
								break;
							}
						}
					}
					// テクスチャ貼り付け範囲中の計算
					if(inter.Depth <= ClipZ) {
						// 深度が不正な値の場合透過ピクセルを返す
						yield return NullPixel;
					} else {
						// 深度が正当な値ならテクスチャのマッピングを見る有効座標か判定
						texData_tx = inter.U * this.twidth;
						texData_ty = inter.V * this.theight;
						texData_x = Util.Floor(texData_tx);
						texData_y = Util.Floor(texData_ty);
						// 有効座標(ここからバイリニア補間が変わる)
						if(texData_x > -2 && texData_x < this.twidth && texData_y > -2 && texData_y < this.theight) {
							// A negative offset for the border values -1 is corrected by the
							// branches below before any read.
							int texData_cidx = (texData_y * this.twidth + texData_x) * 4;
							blx = (uint)((texData_tx - texData_x) * 0x100);
							bly = (uint)((texData_ty - texData_y) * 0x100);
							// (x, y)の画素
							bla = 0x000000;
							blr = 0x0000ff;
							blg = 0x0000ff;
							blb = 0x0000ff;
							// (x + 1, y)の画素
							bra = 0x000000;
							brr = 0x0000ff;
							brg = 0x0000ff;
							brb = 0x0000ff;
							// (x, y + 1)の画素
							tla = 0x000000;
							tlr = 0x0000ff;
							tlg = 0x0000ff;
							tlb = 0x0000ff;
							// (x + 1, y + 1)の画素
							tra = 0x000000;
							trr = 0x0000ff;
							trg = 0x0000ff;
							trb = 0x0000ff;
							// 範囲判定
							if(texData_x > -1) {
								if(texData_x < this.twidth - 1) {
									// 真ん中にある場合
									if(texData_y > -1) {
										bla = ctexData[texData_cidx + 0x03];
										blr = ctexData[texData_cidx + 0x02];
										blg = ctexData[texData_cidx + 0x01];
										blb = ctexData[texData_cidx + 0x00];
										texData_cidx = texData_cidx + 4;
										bra = ctexData[texData_cidx + 0x03];
										brr = ctexData[texData_cidx + 0x02];
										brg = ctexData[texData_cidx + 0x01];
										brb = ctexData[texData_cidx + 0x00];
										if(texData_y < this.theight - 1) {
											texData_cidx = texData_cidx + this.twidth * 4;
											tra = ctexData[texData_cidx + 0x03];
											trr = ctexData[texData_cidx + 0x02];
											trg = ctexData[texData_cidx + 0x01];
											trb = ctexData[texData_cidx + 0x00];
											texData_cidx = texData_cidx - 4;
											tla = ctexData[texData_cidx + 0x03];
											tlr = ctexData[texData_cidx + 0x02];
											tlg = ctexData[texData_cidx + 0x01];
											tlb = ctexData[texData_cidx + 0x00];
										}
									} else {
										texData_cidx = texData_cidx + this.twidth * 4;
										tla = ctexData[texData_cidx + 0x03];
										tlr = ctexData[texData_cidx + 0x02];
										tlg = ctexData[texData_cidx + 0x01];
										tlb = ctexData[texData_cidx + 0x00];
										texData_cidx = texData_cidx + 4;
										tra = ctexData[texData_cidx + 0x03];
										trr = ctexData[texData_cidx + 0x02];
										trg = ctexData[texData_cidx + 0x01];
										trb = ctexData[texData_cidx + 0x00];
									}
								} else {
									// 右端の場合
									if(texData_y > -1) {
										bla = ctexData[texData_cidx + 0x03];
										blr = ctexData[texData_cidx + 0x02];
										blg = ctexData[texData_cidx + 0x01];
										blb = ctexData[texData_cidx + 0x00];
										if(texData_y < this.theight - 1) {
											texData_cidx = texData_cidx + this.twidth * 4;
											tla = ctexData[texData_cidx + 0x03];
											tlr = ctexData[texData_cidx + 0x02];
											tlg = ctexData[texData_cidx + 0x01];
											tlb = ctexData[texData_cidx + 0x00];
										}
									} else {
										texData_cidx = texData_cidx + this.twidth * 4;
										tla = ctexData[texData_cidx + 0x03];
										tlr = ctexData[texData_cidx + 0x02];
										tlg = ctexData[texData_cidx + 0x01];
										tlb = ctexData[texData_cidx + 0x00];
									}
								}
							} else {
								// 左端の場合
								texData_cidx = texData_cidx + 4;
								// Left border, texData_x of -1: the offset has moved to column 0,
								// so only the right-hand texels are read.
								if(texData_y > -1) {
									bra = ctexData[texData_cidx + 0x03];
									brr = ctexData[texData_cidx + 0x02];
									brg = ctexData[texData_cidx + 0x01];
									brb = ctexData[texData_cidx + 0x00];
									if(texData_y < this.theight - 1) {
										texData_cidx = texData_cidx + this.twidth * 4;
										tra = ctexData[texData_cidx + 0x03];
										trr = ctexData[texData_cidx + 0x02];
										trg = ctexData[texData_cidx + 0x01];
										trb = ctexData[texData_cidx + 0x00];
									}
								} else {
									texData_cidx = texData_cidx + this.twidth * 4;
									tra = ctexData[texData_cidx + 0x03];
									trr = ctexData[texData_cidx + 0x02];
									trg = ctexData[texData_cidx + 0x01];
									trb = ctexData[texData_cidx + 0x00];
								}
							}
							// バイリニアとライティングを合わせた計算
							ai = 0x100 - blx;
							// The weights sum to 65536, as in the unlit version.
							bi = 0x100 - bly;
							// アルファとベースカラーの合成
							d = ai * (bi * bla + bly * tla) + blx * (bi * bra + bly * tra);
							// Pixels whose weighted alpha is 0x7FFF or less skip lighting entirely
							// and come out as NullPixel.
							if(d > 0x007FFF) {
								// The filtered B, G, R, A is built into this array so that
								// lighting.Trace can modify it in place.
								byte[] tmpColor = new byte[4];	// 計算中に使用する色テンポラリ変数
								tmpColor[0x00] = (byte)((ai * (bi * blb * bla + bly * tlb * tla) + blx * (bi * brb * bra + bly * trb * tra)) / d);
								tmpColor[0x01] = (byte)((ai * (bi * blg * bla + bly * tlg * tla) + blx * (bi * brg * bra + bly * trg * tra)) / d);
								tmpColor[0x02] = (byte)((ai * (bi * blr * bla + bly * tlr * tla) + blx * (bi * brr * bra + bly * trr * tra)) / d);
								tmpColor[0x03] = (byte)(d >> 16);	// 重み(2^16)の分を16bit右シフトして戻す

								// ライティング効果(バイリニアが透過画素でないときだけ行う)
								this.lighting.Trace(new Vertex(dx, dy, inter.W), inter.NormalSign, inter.U, inter.V, this.keyCode, tmpColor);

								// ライティング結果の色を設定する
								p.A = tmpColor[3];
								// The returned colour comes from the array after lighting, not
								// from the filtered values directly.
								p.B = tmpColor[0];
								p.G = tmpColor[1];
								p.R = tmpColor[2];
								p.Depth = inter.Depth;
								yield return p;
							} else {
								// 非有効なので透明画素を返す
								yield return NullPixel;
							}
						} else {
							yield return NullPixel;
						}
					}
				} else {
					yield return NullPixel;
				}

				// dx moves on for every column, hit or miss.
				dx = dx + deltax;
			}
		}
	}
}
