/*
 * Three ILight implementations work out the light a surface point receives. SpotLight and
 * DirectionalLight build a factor from the surface normal, the triangle's flags and an optional
 * shadow trace, while AmbientLight returns a constant color. The first two return null when a
 * light-accepting triangle ends with factor 0, white when the factor is exactly 1, and otherwise
 * their color scaled by the factor. Each light halves the power it is given.
 */
using System;

using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils {
	internal class SpotLight : ILight {

		/// <summary>
		/// スポットライト(よくある光源が一点から放射状に広がる奴)のクラスです。<para />
		/// 実際は、円錐座の光源になっています。しかも角度は0～180℃想定です。180℃は半球になります。
		/// </summary>
		/// <param name="position">光源位置</param>
		/// <param name="direction">光源方向</param>
		/// <param name="angle">内円と外円間の角度(deg)</param>
		/// <param name="softness">内円の光量から外円での光量までの落ち方(0:急激な変化 ～ 1:鈍い変化)</param>
		/// <param name="power">光量(0:光が無い ～ 1:最大)</param>
		/// <param name="color">光色</param>
		public SpotLight(Vertex position, Vertex direction, float angle, float softness, float power, System.Drawing.Color color, bool dropShadow) {
			// The 0 to 180 degree angle becomes 0..1, and the thresholds are compared with a, the
			// cosine between the spot axis and the light-to-point direction: at 90 degrees and
			// softness 0.5, outer is 0.5 and ang 0.75, so points with a of at least 0.75 get full
			// light and those between 0.5 and 0.75 fade.
			angle /= 180f;
			pow = power * 0.5d;

			outer = 1f - angle;
			ang = 1f - (angle - (angle * softness));

			pos = position;
			dir = direction;
			dir.Subtract(pos);
			dir.Normalize();

			c = new FloatingPointColor(color);

			// Maps the fade band onto a quarter sine wave: with ang 0.75 and outer 0.5, length is
			// 2π, so sin((a - outer) * length) runs from 0 at the outer edge to 1 at ang.
			length = 1.0d / (ang - outer) * System.Math.PI * 0.5;

			this.enableDropShadow = dropShadow;
		}

		float ang;
		double pow;
		float outer;

		double length;

		FloatingPointColor c;

		Vertex pos = new Vertex();
		Vertex dir = new Vertex();

		bool enableDropShadow = true;


		public bool UseIntersectionData {
			get { return true; }
		}

		static readonly FloatingPointColor NotAcceptLight = FloatingPointColor.White.Copy();
		/// <summary>
		/// light becomes the unit vector from the point to the light, and d its distance, which
		/// limits the shadow trace.
		/// </summary>
		public FloatingPointColor Lighting(LightingIntersect it, LightingRayTrace tracer, LightingTriangle triangle) {
			Vertex position = it.Position;
			Vertex light = pos;
			Vertex normal = it.Normal;


			light.Subtract(position);

			double d = light.GetLength();

			light.Normalize();

			// The point is moved a small step along the normal before it is used for distance and
			// the shadow trace.
			position.X += normal.X * ScanlineRenderingObject.Epsilon;
			position.Y += normal.Y * ScanlineRenderingObject.Epsilon;
			position.Z += normal.Z * ScanlineRenderingObject.Epsilon;

			// 光源係数
			float pow = 1f;

			// 光の角度から光源から%までのfallOffの低減性値を掛けた光源係数
			double dot = VertexUtil.DotProduct(ref light, ref normal);

			if (triangle.AcceptLight) {
				Vertex p = position;
				p.Subtract(this.pos);

				// Light on the back side is made positive and scaled by the triangle's
				// transmission, e.g. dot -0.8 with transmission 0.5 becomes 0.4.
				if (dot < 0.0) {
					dot *= -triangle.LightTransmission;
				}

				float a = -(float)VertexUtil.DotProduct(ref dir, ref light);
				if (ang <= a) {
					// Inside the inner cone the light falls off with plain, not squared, distance
					// from the light.
					pow *= (float)(dot * this.pow / p.GetLength());
				} else if (outer <= a) {
					pow *= (float)(dot * this.pow / p.GetLength() * System.Math.Sin((a - outer) * length));
				} else {
					pow = 0f;
				}
			}


			// 三角情報、テンポラリー、光量のチェックをし、光源色と光量を直接計算
			if (dot > 0.0 && pow > 0 && triangle.AcceptShadow && this.enableDropShadow && tracer != null) {
				// 影の判定
				pow *= tracer.TraceForLighting(position, light, d);
			}
			// A triangle that does not accept light keeps factor 1 unless the shadow trace lowers
			// it, and then gets white.
			if (triangle.AcceptLight && pow == 0) {
				return null;
			} else if (pow == 1f) {
				return NotAcceptLight.Copy();
			} else {
				return new FloatingPointColor(c.R * pow, c.G * pow, c.B * pow);
			}
		}

	}

	internal class DirectionalLight : ILight {

		/// <summary>
		/// 平行光源(日光のように発光が限りなく平行な物)のクラスです。
		/// </summary>
		/// <param name="position">光源位置</param>
		/// <param name="direction">光源方向</param>
		/// <param name="power">光量(0:光が無い ～ 1:最大)</param>
		/// <param name="color">光色</param>
		public DirectionalLight(Vertex position, Vertex direction, float power, System.Drawing.Color color, bool dropShadow) {
			pow = power * 0.5f;
			// dir ends up pointing from the target back toward the light, so its dot product with
			// the normal is positive on faces turned to the light.
			dir = direction;
			dir.Subtract(position);
			dir.Multiple(-1d);
			dir.Normalize();

			c = new FloatingPointColor(color);

			this.enableDropShadow = dropShadow;
		}
		float pow;
		FloatingPointColor c;

		Vertex dir = new Vertex();

		bool enableDropShadow = true;

		public bool UseIntersectionData {
			get { return true; }
		}

		static readonly FloatingPointColor NotAcceptLight = FloatingPointColor.White.Copy();
		public FloatingPointColor Lighting(LightingIntersect it, LightingRayTrace tracer, LightingTriangle triangle) {
			Vertex position = it.Position;
			Vertex normal = it.Normal;

			position.X += normal.X * ScanlineRenderingObject.Epsilon;
			position.Y += normal.Y * ScanlineRenderingObject.Epsilon;
			position.Z += normal.Z * ScanlineRenderingObject.Epsilon;

			// 光源係数
			float pow = 1f;

			// Unlike SpotLight there is no distance falloff, and the shadow trace below gets no
			// distance limit.
			float dot = (float)VertexUtil.DotProduct(ref dir, ref normal);


			if (triangle.AcceptLight) {
				if (dot < 0.0) {
					dot *= -triangle.LightTransmission;
				}
				pow *= dot * this.pow;
			}

			// 三角情報、テンポラリー、光量のチェックをし、光源色と光量を直接計算
			if (dot > 0.0 && pow > 0 && triangle.AcceptShadow && this.enableDropShadow && tracer != null) {
				// 影の判定
				pow *= tracer.TraceForLighting(position, dir, double.MaxValue);
			}
			if (triangle.AcceptLight && pow == 0) {
				return null;
			} else if (pow == 1f) {
				return NotAcceptLight.Copy();
			} else {
				return new FloatingPointColor(c.R * pow, c.G * pow, c.B * pow);
			}
		}

	}

	internal class AmbientLight : ILight {

		/// <summary>
		/// 環境光と呼ばれる物にあたります。CGに生々しさを与える事が出来ます。
		/// </summary>
		/// <param name="power">光量</param>
		/// <param name="color">光色</param>
		public AmbientLight(float power, System.Drawing.Color color) {
			// Power is applied to the color once here, halved like the other lights, so power 1
			// gives half the color.
			c = new FloatingPointColor(color);
			c.Multiple(power * 0.5f);
		}


		FloatingPointColor c;

		public bool UseIntersectionData {
			get { return false; }
		}

		static readonly FloatingPointColor NotAcceptLight = FloatingPointColor.White.Copy();
		/// <summary>
		/// Reads nothing from the intersection or the tracer, matching UseIntersectionData
		/// returning false; triangles that do not accept light get white.
		/// </summary>
		public FloatingPointColor Lighting(LightingIntersect it, LightingRayTrace tracer, LightingTriangle triangle) {
			if (triangle.AcceptLight) {
				return c.Copy();
			} else {
				return NotAcceptLight.Copy();
			}
		}

	}
}
