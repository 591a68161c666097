namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// テクスチャ空間における交点のデータを保持します。
	/// </summary>
	internal class Intersect
	{
		private double u, v, d, w, n;

		/// <summary>
		/// UV座標のU成分を取得または設定します。
		/// </summary>
		public double U
		{
			get { return u; }
			set { u = value; }
		}

		/// <summary>
		/// UV座標のV成分を取得または設定します。
		/// </summary>
		public double V
		{
			get { return v; }
			set { v = value; }
		}

		/// <summary>
		/// UV座標のW成分を取得または設定します。
		/// </summary>
		public double W
		{
			get { return w; }
			set { w = value; }
		}

		/// <summary>
		/// 交点の深度を取得または設定します。
		/// </summary>
		public double Depth
		{
			get { return d; }
			set { d = value; }
		}
		
		/// <summary>
		/// 面の裏表を取得または設定します。
		/// </summary>
		public double NormalSign
		{
			get { return n; }
			set { n = value; }
		}

		/// <summary>
		/// 交点なしとして、深度をクリップ位置に設定します。
		/// </summary>
		public void SetNull()
		{
			// Only the depth is reset; the remaining fields are left as they were, and ClipZ is
			// the marker callers test for "no hit".
			d = ScanlineRenderingObject.ClipZ;
		}
	}
}
