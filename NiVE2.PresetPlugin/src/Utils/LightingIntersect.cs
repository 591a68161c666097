using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// テクスチャ空間における交点のデータを保持します。
	/// </summary>
	internal class LightingIntersect
	{
		/// <summary>
		/// T starts at the largest double so the first hit always counts as nearer; Initialize
		/// restores this together with hit, normal and position.
		/// </summary>
		double t = double.MaxValue;
		double u, v;
		bool hit;

		Vertex pos = new Vertex(), n = new Vertex();

		/// <summary>
		/// 始点から交差位置までの距離を取得または設定します。
		/// </summary>
		public double T
		{
			get { return t; }
			set { t = value; }
		}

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
		/// レイが交差したかどうかを取得または設定します。
		/// </summary>
		public bool Hit
		{
			get { return hit; }
			set { hit = value; }
		}

		/// <summary>
		/// 交点の座標を取得または設定します。
		/// </summary>
		public Vertex Position
		{
			get { return pos; }
			set { pos = value; }
		}

		/// <summary>
		/// 面の法線を取得または設定します。
		/// </summary>
		public Vertex Normal
		{
			get { return n; }
			set { n = value; }
		}

		/// <summary>
		/// 内外判定データを初期化させます。
		/// </summary>
		public void Initialize()
		{
			hit = false;
			t = double.MaxValue;
			// Normal and position get new instances, and U and V keep their previous values.
			n = new Vertex();
			pos = new Vertex();
		}
	}
}
