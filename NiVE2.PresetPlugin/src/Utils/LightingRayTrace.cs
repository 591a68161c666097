using System.Drawing;
using System.Collections.Generic;

using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// レイトレーシングによる照明計算に用います。
	/// </summary>
	internal class LightingRayTrace
	{
		int count;
		double rx, ry;
		bool useIntersectionData;

		Dictionary<int, int> objectCode;
		Dictionary<int, LightingTriangle[]> triangle;
		Dictionary<int, NBitmap> texture;
		List<ILight> light;

		/// <summary>
		/// <see cref="LightingRayTrace"/> の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="wWorld">
		/// シーンの幅。
		/// </param>
		/// <param name="hWorld">
		/// シーンの高さ。
		/// </param>
		public LightingRayTrace(double wWorld, double hWorld)
		{
			// The reciprocals of the scene width and height are stored so Trace can map screen
			// positions back into world space with multiplications.
			rx = 1.0 / wWorld;
			ry = 1.0 / hWorld;
			objectCode = new Dictionary<int, int>();
			triangle = new Dictionary<int, LightingTriangle[]>();
			light = new List<ILight>();
			texture = new Dictionary<int, NBitmap>();
		}

		/// <summary>
		/// 登録済みの照明の数を取得します。
		/// </summary>
		public int LightCount
		{
			get { return light.Count; }
		}

		/// <summary>
		/// 四角形の頂点情報から構成される、追跡レイの交差判定を行う対象を追加します。
		/// </summary>
		/// <param name="v1">
		/// 頂点情報。
		/// </param>
		/// <param name="v2">
		/// 頂点情報。
		/// </param>
		/// <param name="v3">
		/// 頂点情報。
		/// </param>
		/// <param name="v4">
		/// 頂点情報。
		/// </param>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <param name="objCode">
		/// レイヤーに格納した対象のオブジェクト識別ID。
		/// </param>
		/// <param name="model">
		/// ワールド行列。
		/// </param>
		public void AddRectangle(UVVertex v1, UVVertex v2, UVVertex v3, UVVertex v4, int keyCode, int objCode, Matrix4D model)
		{
			// Each corner is multiplied as a row vector by the world matrix, including W, so the
			// triangles stored here are in world space. The transformed W is kept and U and V are
			// passed through unchanged.
			v1 = new UVVertex(model[0, 0] * v1.X + model[1, 0] * v1.Y + model[2, 0] * v1.Z + model[3, 0] * v1.W,
				model[0, 1] * v1.X + model[1, 1] * v1.Y + model[2, 1] * v1.Z + model[3, 1] * v1.W,
				model[0, 2] * v1.X + model[1, 2] * v1.Y + model[2, 2] * v1.Z + model[3, 2] * v1.W,
				model[0, 3] * v1.X + model[1, 3] * v1.Y + model[2, 3] * v1.Z + model[3, 3] * v1.W,
				v1.U, v1.V);
			v2 = new UVVertex(model[0, 0] * v2.X + model[1, 0] * v2.Y + model[2, 0] * v2.Z + model[3, 0] * v2.W,
				model[0, 1] * v2.X + model[1, 1] * v2.Y + model[2, 1] * v2.Z + model[3, 1] * v2.W,
				model[0, 2] * v2.X + model[1, 2] * v2.Y + model[2, 2] * v2.Z + model[3, 2] * v2.W,
				model[0, 3] * v2.X + model[1, 3] * v2.Y + model[2, 3] * v2.Z + model[3, 3] * v2.W,
				v2.U, v2.V);
			v3 = new UVVertex(model[0, 0] * v3.X + model[1, 0] * v3.Y + model[2, 0] * v3.Z + model[3, 0] * v3.W,
				model[0, 1] * v3.X + model[1, 1] * v3.Y + model[2, 1] * v3.Z + model[3, 1] * v3.W,
				model[0, 2] * v3.X + model[1, 2] * v3.Y + model[2, 2] * v3.Z + model[3, 2] * v3.W,
				model[0, 3] * v3.X + model[1, 3] * v3.Y + model[2, 3] * v3.Z + model[3, 3] * v3.W,
				v3.U, v3.V);
			v4 = new UVVertex(model[0, 0] * v4.X + model[1, 0] * v4.Y + model[2, 0] * v4.Z + model[3, 0] * v4.W,
				model[0, 1] * v4.X + model[1, 1] * v4.Y + model[2, 1] * v4.Z + model[3, 1] * v4.W,
				model[0, 2] * v4.X + model[1, 2] * v4.Y + model[2, 2] * v4.Z + model[3, 2] * v4.W,
				model[0, 3] * v4.X + model[1, 3] * v4.Y + model[2, 3] * v4.Z + model[3, 3] * v4.W,
				v4.U, v4.V);

			// The quad is split along the v1 to v3 diagonal into two triangles with the same
			// winding. Dictionary.Add throws if keyCode is already present, so Remove must be
			// called before an object is added again.
			triangle.Add(keyCode, new LightingTriangle[] 
			{
				new LightingTriangle(v1, v2, v3, keyCode), new LightingTriangle(v1, v3, v4, keyCode)
			});
			objectCode.Add(keyCode, objCode);
			// count mirrors the number of stored triangles and Remove subtracts from it by array
			// length.
			count += 2;
		}

		/// <summary>
		/// 三角形の頂点情報から構成される、追跡レイの交差判定を行う対象を追加します。
		/// </summary>
		/// <param name="v1">
		/// 頂点情報。
		/// </param>
		/// <param name="v2">
		/// 頂点情報。
		/// </param>
		/// <param name="v3">
		/// 頂点情報。
		/// </param>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <param name="objCode">
		/// レイヤーに格納した対象のオブジェクト識別ID。
		/// </param>
		/// <param name="model">
		/// ワールド行列。
		/// </param>
		public void AddTriangle(UVVertex v1, UVVertex v2, UVVertex v3, int keyCode, int objCode, Matrix4D model) 
		{
			v1 = new UVVertex(model[0, 0] * v1.X + model[1, 0] * v1.Y + model[2, 0] * v1.Z + model[3, 0] * v1.W,
				model[0, 1] * v1.X + model[1, 1] * v1.Y + model[2, 1] * v1.Z + model[3, 1] * v1.W,
				model[0, 2] * v1.X + model[1, 2] * v1.Y + model[2, 2] * v1.Z + model[3, 2] * v1.W,
				model[0, 3] * v1.X + model[1, 3] * v1.Y + model[2, 3] * v1.Z + model[3, 3] * v1.W,
				v1.U, v1.V);
			v2 = new UVVertex(model[0, 0] * v2.X + model[1, 0] * v2.Y + model[2, 0] * v2.Z + model[3, 0] * v2.W,
				model[0, 1] * v2.X + model[1, 1] * v2.Y + model[2, 1] * v2.Z + model[3, 1] * v2.W,
				model[0, 2] * v2.X + model[1, 2] * v2.Y + model[2, 2] * v2.Z + model[3, 2] * v2.W,
				model[0, 3] * v2.X + model[1, 3] * v2.Y + model[2, 3] * v2.Z + model[3, 3] * v2.W,
				v2.U, v2.V);
			v3 = new UVVertex(model[0, 0] * v3.X + model[1, 0] * v3.Y + model[2, 0] * v3.Z + model[3, 0] * v3.W,
				model[0, 1] * v3.X + model[1, 1] * v3.Y + model[2, 1] * v3.Z + model[3, 1] * v3.W,
				model[0, 2] * v3.X + model[1, 2] * v3.Y + model[2, 2] * v3.Z + model[3, 2] * v3.W,
				model[0, 3] * v3.X + model[1, 3] * v3.Y + model[2, 3] * v3.Z + model[3, 3] * v3.W,
				v3.U, v3.V);
			
			// Same rule as AddRectangle: a repeated keyCode throws, and the key goes into triangle
			// and objectCode together.
			triangle.Add(keyCode, new LightingTriangle[] { new LightingTriangle(v1, v2, v3, keyCode) });
			objectCode.Add(keyCode, objCode);
			count++;
		}

		/// <summary>
		/// 追跡レイと交差するオブジェクトに照明として作用するポイント・ライトのデータを追加します。
		/// </summary>
		/// <param name="position">
		/// ライトのワールド座標。
		/// </param>
		/// <param name="power">
		/// ライトの明度。
		/// </param>
		/// <param name="color">
		/// ライトの色。
		/// </param>
		/// <param name="dropShadow">
		/// 影を投影するかどうか。
		/// </param>
		/// <param name="model">
		/// ワールド行列。
		/// </param>
		public void AddPointLight(Vertex position, float power, Color color, bool dropShadow, Matrix4D model)
		{
			AddLight(new PointLight(model.Transform(position), power, color, dropShadow));
		}

		/// <summary>
		/// 追跡レイと交差するオブジェクトに照明として作用するスポット・ライトのデータを追加します。
		/// </summary>
		/// <param name="position">
		/// ライトのワールド座標。
		/// </param>
		/// <param name="direction">
		/// ライトの向き。
		/// </param>
		/// <param name="angle">
		/// 照明の光の減衰開始角度。
		/// </param>
		/// <param name="softness">
		/// 光の減衰率。
		/// </param>
		/// <param name="power">
		/// ライトの明度。
		/// </param>
		/// <param name="color">
		/// ライトの色。
		/// </param>
		/// <param name="dropShadow">
		/// 影を投影するかどうか。
		/// </param>
		/// <param name="model">
		/// ワールド行列。
		/// </param>
		public void AddSpotLight(Vertex position, Vertex direction, float angle, float softness, float power, Color color, bool dropShadow, Matrix4D model)
		{
			AddLight(new SpotLight(model.Transform(position), model.Transform(direction), angle, softness, power, color, dropShadow));
		}

		/// <summary>
		/// 追跡レイと交差するオブジェクトに照明として作用するディレクショナル・ライトのデータを追加します。
		/// </summary>
		/// <param name="position">
		/// ライトのワールド座標。
		/// </param>
		/// <param name="direction">
		/// ライトの向き。
		/// </param>
		/// <param name="power">
		/// ライトの明度。
		/// </param>
		/// <param name="color">
		/// ライトの色。
		/// </param>
		/// <param name="dropShadow">
		/// 影を投影するかどうか。
		/// </param>
		/// <param name="model">
		/// ワールド行列。
		/// </param>
		public void AddDirectionalLight(Vertex position, Vertex direction, float power, Color color, bool dropShadow, Matrix4D model)
		{
			AddLight(new DirectionalLight(model.Transform(position), model.Transform(direction), power, color, dropShadow));
		}

		/// <summary>
		/// 追跡レイと交差するオブジェクトに照明として作用するアンビエント・ライトのデータを追加します。
		/// </summary>
		/// <param name="power">
		/// ライトの明度。
		/// </param>
		/// <param name="color">
		/// ライトの色。
		/// </param>
		public void AddAmbientLight(float power, Color color)
		{
			AddLight(new AmbientLight(power, color));
		}

		/// <summary>
		/// レイヤーに格納した対象のキーコードを参照して、登録されている照明データを除きます。(キーフレーム変更時に更新させるため)
		/// </summary>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		public void Remove(int keyCode)
		{
			// triangle[keyCode] throws KeyNotFoundException for an unknown key, before any
			// dictionary is touched; texture.Remove on a key it lacks is harmless.
			count -= triangle[keyCode].Length;
			triangle.Remove(keyCode);
			objectCode.Remove(keyCode);
			texture.Remove(keyCode);
		}

		/// <summary>
		/// レイヤーに格納した対象のキーコードを参照して、オブジェクトの照明に関する性質を変更します。
		/// </summary>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <param name="dropShadow">
		/// オブジェクトが影を落とすかどうか。
		/// </param>
		/// <param name="acceptShadow">
		/// オブジェクトが影を受けるかどうか。
		/// </param>
		/// <param name="acceptLight">
		/// オブジェクトが他オブジェクトの発光を受けるかどうか。
		/// </param>
		/// <param name="lightTransmission">
		/// 他オブジェクトが作る影色。
		/// </param>
		/// <param name="weight">
		/// 不透明度。
		/// </param>
		public void SetLightProperty(int keyCode, bool dropShadow, bool acceptShadow, bool acceptLight, float lightTransmission, float weight)
		{
			// An unknown key is ignored here, unlike Remove. All triangles of one object always
			// share the same flags, which is why other methods read only element [0].
			if (triangle.ContainsKey(keyCode)) {
				LightingTriangle[] temp = triangle[keyCode];
				foreach (LightingTriangle t in temp)
				{
					t.AcceptLight = acceptLight;
					t.AcceptShadow = acceptShadow;
					t.DropShadow = dropShadow;
					t.LightTransmission = lightTransmission;
					t.Weight = weight;
				}
			}
		}

		/// <summary>
		/// レイヤーに格納した対象のキーコードを参照して、オブジェクトのイメージを変更します。
		/// </summary>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <param name="image">
		/// オブジェクトのイメージ。(影色の明度を計算するのに用います。)
		/// </param>
		public void SetImage(int keyCode, NBitmap image)
		{
			// Add throws if an image is already set for this key; Remove clears it, so the pair
			// Remove then SetImage is required when refreshing.
			texture.Add(keyCode, image);
		}

		/// <summary>
		/// レイヤーに格納した対象のキーコードを既に登録しているかどうかを返します。
		/// </summary>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <returns>
		/// レイヤーに格納した対象のキーコードが登録されていれば true、それ以外は false。
		/// </returns>
		public bool Contains(int keyCode)
		{
			return triangle.ContainsKey(keyCode);
		}

		/// <summary>
		/// 指定されたレイヤーのメソッドを実行するかどうかを返します。
		/// </summary>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新させるため)
		/// </param>
		/// <returns>
		/// 処理中のピクセル位置に照明計算を実行するのなら true、それ以外は false。
		/// </returns>
		public bool CheckLighting(int keyCode)
		{
			// Only the first triangle is checked because SetLightProperty always gives every
			// triangle of a key the same flags.
			return (triangle.ContainsKey(keyCode) && (triangle[keyCode][0].AcceptLight || triangle[keyCode][0].AcceptShadow));
		}

		private void AddLight(ILight l)
		{
			// The flag is OR-ed in and never cleared, so one light that needs hit data makes every
			// later Trace build the full intersection.
			useIntersectionData |= l.UseIntersectionData;
			light.Add(l);
		}

		/// <summary>
		/// ライトが当たる当たらないを計算します。
		/// </summary>
		/// <param name="u">
		/// 交点のU座標。
		/// </param>
		/// <param name="v">
		/// 交点のV座標。
		/// </param>
		/// <param name="keyCode">
		/// レイヤーに格納した対象のキーコード。(キーフレーム変更時に更新するため)
		/// </param>
		/// <param name="pixel">
		/// UV空間のピクセル。
		/// </param>
		public void Trace(Vertex hitPosition, double normal, double u, double v, int keyCode, byte[] pixel)
		{
			if (triangle.ContainsKey(keyCode))
			{
				bool b = triangle.ContainsKey(keyCode);
				if (b)
				{
					LightingTriangle t = triangle[keyCode][0];
					if (useIntersectionData)
					{
						LightingIntersect it = new LightingIntersect();
						it.Hit = b;
						if (it.Hit)
						{
							// Converts the screen-space hit back toward world space by scaling
							// with depth Z through the stored reciprocals, then flips Z's sign.
							// The passed hitPosition is written to in place.
							hitPosition.X = (hitPosition.X - 1.0) * rx * hitPosition.Z;
							hitPosition.Y = (hitPosition.Y - 1.0) * ry * hitPosition.Z;
							hitPosition.Z *= -1;
							it.U = u;
							it.V = v;
							it.Position = hitPosition;
							// The stored face normal is multiplied by the caller's normal value,
							// so a back-facing hit gets the reversed normal for lighting.
							it.Normal = Vertex.Multiple(triangle[keyCode][0].Normal, normal);

							FloatingPointColor col = FloatingPointColor.Black.Copy();

							// Objects that accept light start from black and add each light's
							// contribution. Otherwise the start is white and each result
							// multiplies in, so the lights can only darken, through shadows.
							if (t.AcceptLight)
							{
								foreach (ILight l in light)
								{
									FloatingPointColor temp = l.Lighting(it, this, t);
									if (temp != null)
										col.Add(temp);
								}
								
								//画像データに合成します。
								pixel[0] = Util.RoundToEvenByte(pixel[0] * col.B);
								pixel[1] = Util.RoundToEvenByte(pixel[1] * col.G);
								pixel[2] = Util.RoundToEvenByte(pixel[2] * col.R);
							}
							else {
								col.SetWhite();	// 最低光量は１。(自身の光り)

								foreach (ILight l in light)
								{
									FloatingPointColor temp = l.Lighting(it, this, t);
									if (temp != null)
										col.Multiple(temp);
								}
								
								//画像データに合成します。
								pixel[0] = Util.RoundToEvenByte(pixel[0] * col.B);
								pixel[1] = Util.RoundToEvenByte(pixel[1] * col.G);
								pixel[2] = Util.RoundToEvenByte(pixel[2] * col.R);
							}

						}
					}
					else {
						// Starts from black because contributions are added; starting from white
						// would leave every pixel at least at full brightness.
						FloatingPointColor col = FloatingPointColor.Black.Copy();	// 白を乗算させると困るため。

						foreach (ILight l in light)
						{
							// No intersection data is passed here, so this path works only while
							// no registered light needs it, which useIntersectionData ensures.
							FloatingPointColor temp = l.Lighting(null, this, t);
							if (temp != null)
								col.Add(temp);
						}
						
						//画像データに合成します。
						pixel[0] = Util.RoundToEvenByte(pixel[0] * col.B);
						pixel[1] = Util.RoundToEvenByte(pixel[1] * col.G);
						pixel[2] = Util.RoundToEvenByte(pixel[2] * col.R);
					}
				}
			}
		}

		/// <summary>
		/// 影を参照して光の明度を値を返します。
		/// </summary>
		/// <param name="org">
		/// レイの起点。
		/// </param>
		/// <param name="dir">
		/// レイの方向。
		/// </param>
		/// <param name="length">
		/// レイの起点から光源までの距離。
		/// </param>
		/// <returns>
		/// 光の当たり方。
		/// </returns>
		public float TraceForLighting(Vertex org, Vertex dir, double length)
		{
			LightingIntersect it = new LightingIntersect();
			// s is the fraction of light that reaches the point, starting at 1.0 and only
			// multiplied down by occluders.
			float s = 1.0f;
			// c sums the coverage of every occluder hit per object code and lt holds that object's
			// transmission; together they let all parts of one object dim the light once instead
			// of compounding.
			Dictionary<int, float> c = new Dictionary<int, float>();
			Dictionary<int, float> lt = new Dictionary<int, float>();

			foreach (int i in triangle.Keys)
			{
				foreach (LightingTriangle t in triangle[i])
				{
					//DropShadow が false の時、オブジェクトは影を落としません。
					if (t.DropShadow == false)
						break;

					it.Hit = false;
					// it.T is reset to the light distance for every triangle, so only hits between
					// the surface point and the light count.
					it.T = length;
					
					if (texture.ContainsKey(i))
					{
						t.Intersection(org, dir, it);
						if (it.Hit)
						{
							//光を完全に透過しない時だけ遮蔽を計算します。
							if (t.LightTransmission < 1.0f)
							{
								float a = 0.0f;
								NBitmap b = texture[i];
								byte[] d = b.GetData();
								int width = b.Width;
								int height = b.Height;
								double u = it.U * width, v = it.V * height;
								
								int iU = Util.Floor(u), iV = Util.Floor(v);
								// Bilinear sampling also allows iU or iV equal to -1, so the texel
								// pairs at the left and top edges still blend with transparent
								// neighbours instead of dropping the hit.
								if (iU > -2 && iU < width && iV > -2 && iV < height)
								{
									// Byte offset of texel (iU, iV) in 4-byte BGRA data; shift
									// binds looser than +, so this is (iV*width+iU)*4. Only the
									// alpha byte at +3 is read.
									int k = iV * width + iU << 2;

									// The fraction inside the texel becomes an 8-bit weight from 0
									// to 255, for example u=10.25 gives iU=10 and u1=64.
									uint u1 = (uint)((u - iU) * 0x100);
									uint v1 = (uint)((v - iV) * 0x100);

									uint ua = 0, ub = 0, uc = 0, ud = 0;

									// Each branch reads only the corner texels that are inside the
									// image and leaves the rest at 0 alpha. ua is top-left, ub is
									// top-right, uc is bottom-right and ud is bottom-left.
									if (iU > -1)
									{
										if (iU < width - 1)
										{
											if (iV > -1)
											{
												ua = d[k + 3]; k += 4;
												ub = d[k + 3];
												if (iV < height - 1)
												{
													k += width << 2; uc = d[k + 3];
													k -= 4; ud = d[k + 3];
												}
											}
											else {
												k += width << 2; ud = d[k + 3];
												k += 4; uc = d[k + 3];
											}
										}
										else {
											if (iV > -1)
											{
												ua = d[k + 3];
												if (iV < height - 1)
												{
													k += width << 2; ud = d[k + 3];
												}
											}
											else {
												k += width << 2; ud = d[k + 3];
											}
										}
									}
									else {
										k += 4;
										if (iV > -1)
										{
											ub = d[k + 3];
											if (iV < height - 1)
											{
												k += width << 2; uc = d[k + 3];
											}
										}
										else {
											k += width << 2; uc = d[k + 3];
										}
									}
									
									uint ip = 0x100 - u1;
									uint iq = 0x100 - v1;

									// The weights add up to 0x10000, so shifting by 16 gives an
									// 8-bit alpha scaled to 0..1. With all four corners at 255 and
									// u1=v1=128, a is 255/255 = 1.0.
									a = (float)((ip * (iq * ua + v1 * ud) + u1 * (iq * ub + v1 * uc)) >> 0x10) * (1.0f / 0xff);
								}

								int n = objectCode[i];

								// A non-negative object code groups triangles of one object so
								// their coverage is merged later. Code -1 makes each hit dim the
								// light straight away.
								if (n > -1)
								{
									float g = t.Weight * a;
									if (c.ContainsKey(n))
									{
										c[n] += g;
									}
									else {
										c.Add(n, g);
										lt.Add(n, t.LightTransmission);
									}
								}
								else {
									// Transmission blends between full pass and the texel
									// coverage: with transmission 0.5 and a 1.0, s is scaled by
									// 0.5; with a 0 the light passes fully.
									s *= t.LightTransmission + ((1.0f - t.LightTransmission) * (1.0f - a));
									if (s <= 0.0f)	// 暗くするだけしかしないので、0以上かどうかを調べれば十分
									{
										return 0.0f;
									}
								}
							}
							// After one hit the remaining triangles of this object are skipped, so
							// a quad's two halves never count twice.
							break;
						}
					}
					else {
						t.IntersectionNonUV(org, dir, it);
						if (it.Hit)
						{
							//光を完全に透過しない時だけ遮蔽を計算します。
							if (t.LightTransmission < 1.0f)
							{
								int n = objectCode[i];

								if (n > -1)
								{
									if (c.ContainsKey(n))
									{
										c[n] += t.Weight;
									}
									else {
										c.Add(n, t.Weight);
										lt.Add(n, t.LightTransmission);
									}
								}
								else {
									// Without a texture the whole triangle is treated as fully
									// opaque, so only the transmission dims the light.
									s *= t.LightTransmission;
									if (s <= 0.0f)	// 暗くするだけしかしないので、0以上かどうかを調べれば十分
									{
										return 0.0f;
									}
								}
							}
							break;
						}
					}
				}
			}

			// Each grouped object dims the light once by its summed coverage. Coverage is capped
			// at 1 so the factor never turns negative.
			foreach (int i in c.Keys) {
				float lp = 1.0f - lt[i];
				float cv = c[i] > 1.0f ? 1.0f : c[i];
				s *= lt[i] + (lp * (1.0f - cv));
			}

			return s;
		}
	}
}
