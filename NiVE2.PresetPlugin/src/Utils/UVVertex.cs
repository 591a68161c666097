using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// 座標とUV座標で管理する3D空間の点。
	/// </summary>
	internal class UVVertex
	{
		private double tx, ty, tz, tw, tu, tv;

		/// <summary>
		/// <see cref="UVVertex"/> の新しいインスタンスを初期化します。
		/// </summary>
		public UVVertex(double x, double y, double z, double u, double v)
		{
			//同次成分は1.0
			tx = x;
			// The three-coordinate constructor sets W to 1.0, so a model matrix applied in
			// LightingRayTrace picks up its translation row; the six-argument overload keeps
			// whatever W is passed.
			ty = y;
			tz = z;
			tw = 1.0;
			tu = u;
			tv = v;
		}

		/// <summary>
		/// <see cref="UVVertex"/> の新しいインスタンスを初期化します。
		/// </summary>
		public UVVertex(double x, double y, double z, double w, double u, double v) {
			tx = x;
			ty = y;
			tz = z;
			tw = w;
			tu = u;
			tv = v;
		}

		/// <summary>
		/// X座標を取得または設定します。
		/// </summary>
		public double X
		{
			get { return tx; }
			set { tx = value; }
		}

		/// <summary>
		/// Y座標を取得または設定します。
		/// </summary>
		public double Y
		{
			get { return ty; }
			set { ty = value; }
		}

		/// <summary>
		/// Z座標を取得または設定します。
		/// </summary>
		public double Z
		{
			get { return tz; }
			set { tz = value; }
		}

		/// <summary>
		/// W座標を取得または設定します。
		/// </summary>
		public double W
		{
			get { return tw; }
			set { tw = value; }
		}

		/// <summary>
		/// U座標を取得または設定します。
		/// </summary>
		public double U
		{
			get { return tu; }
			set { tu = value; }
		}

		/// <summary>
		/// V座標を取得または設定します。
		/// </summary>
		public double V
		{
			get { return tv; }
			set { tv = value; }
		}
		
		/// <summary>
		/// <see cref="Vertex"/> を取得または設定します。
		/// </summary>
		public Vertex Vertex
		{
			// Returns a fresh Vertex built from X, Y and Z only, so W, U and V are neither read
			// nor changed through this property.
			get { return new Vertex(tx, ty, tz); }
			set
			{
				tx = value.X;
				ty = value.Y;
				tz = value.Z;
			}
		}
		
		/// <summary>
		/// この <see cref="UVVertex"/> のコピーを返します。
		/// </summary>
		/// <returns>
		/// コピーされたインスタンス。
		/// </returns>
		public UVVertex Clone() {
			// Copies all six components, including W, so a clone taken from Triangle's vertex
			// getters cannot alter the stored vertex.
			return new UVVertex(tx, ty, tz, tw, tu, tv);
		}
	}
}
