/*
 * Point light for the ray-traced lighting. Lighting scales the light color by the cosine between
 * the surface normal and the direction to the light, and divides by the distance. When shadows
 * apply, it multiplies that by the occlusion factor from LightingRayTrace.TraceForLighting. It
 * returns null when nothing arrives.
 */
using System;
using System.Drawing;

using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// レイトレーシングによる照明計算に用いる点光源のデータを提供します。
	/// </summary>
	internal class PointLight : ILight
	{
		private double pow;
		private Vertex pos = new Vertex();
		private FloatingPointColor c;
		private bool enableDropShadow = true;
		
		private static readonly FloatingPointColor NotAcceptLight = FloatingPointColor.White.Copy();

		/// <summary>
		/// <see cref="PointLight"/> の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="position">
		/// 点光源の座標。
		/// </param>
		/// <param name="power">
		/// 照明の明度。
		/// </param>
		/// <param name="color">
		/// 点光源の色。
		/// </param>
		/// <param name="dropShadow">
		/// この点光源が落とすべき影を作るかどうか。
		/// </param>
		public PointLight(Vertex position, float power, Color color, bool dropShadow)
		{
			// Stored at half of the given power. For example, power 1 becomes 0.5.
			pow = power * 0.5;
			pos = position;
			c = new FloatingPointColor(color);
			enableDropShadow = dropShadow;
		}

		/// <summary>
		/// 詳細な交差判定を用いるかどうかを取得します。
		/// </summary>
		public bool UseIntersectionData
		{
			get { return true; }
		}

		public FloatingPointColor Lighting(LightingIntersect it, LightingRayTrace tracer, LightingTriangle triangle)
		{
			Vertex pos1 = it.Position;
			Vertex dir = pos;
			Vertex n = it.Normal;
			dir.Subtract(pos1);
			double length = dir.GetLength();
			dir.Normalize();
			// The shadow ray starts a little off the surface along the normal, so it does not hit
			// its own triangle.
			pos1.X += n.X * ScanlineRenderingObject.Epsilon;
			pos1.Y += n.Y * ScanlineRenderingObject.Epsilon;
			pos1.Z += n.Z * ScanlineRenderingObject.Epsilon;
			float strength = 1.0f;
			double angle = VertexUtil.DotProduct(ref dir, ref n);

			//オブジェクトが他オブジェクトの照明を受けるなら True です。
			if (triangle.AcceptLight)
			{
				Vertex nPos = pos1;
				nPos.Subtract(pos);
				// When the light is behind the surface, the cosine becomes positive in proportion
				// to LightTransmission, so a surface that lets light through is lit from the back.
				// A transmission of 0 gives 0.
				if (angle < 0.0) angle *= -triangle.LightTransmission;
				// With power 1, facing light and distance 100, the strength is 1 × 0.5 / 100 =
				// 0.005.
				strength *= (float)((angle * pow) / nPos.GetLength());
			}
			
			//オブジェクトが落とす影を計算します。
			if (angle > 0.0 && strength > 0.0f && triangle.AcceptShadow && enableDropShadow && tracer != null)
			{
				strength *= tracer.TraceForLighting(pos1, dir, length);
			}
			
			//オブジェクトが他オブジェクトの光を受けないか、光の強さが 0 でなければ色を返します。
			if (triangle.AcceptLight == false || strength != 0f)
			{
				// Strength stays exactly 1 only when AcceptLight is false and no shadow reduced
				// it. A copy of white is then returned, which leaves the product unchanged in
				// LightingRayTrace.Trace.
				if (strength == 1.0f) return NotAcceptLight.Copy();
				return new FloatingPointColor(c.R * strength, c.G * strength, c.B * strength);
			}
			
			//光が届かなければ Null です。
			return null;
		}
	}
}
