using System;
using System.Drawing;

using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// 3D空間のピクセルを提供します。
	/// </summary>
	internal class RenderingPixel
	{
		private byte tb, tg, tr, ta;
		private int code = -1;
		private float w;
		private double depth, rawDepth;

		private BlendMethod method;

		/// <summary>
		/// <see cref="RenderingPixel"/> の新しいインスタンスを初期化します。
		/// </summary>
		public RenderingPixel()
			: this(0, 0, 0, 0, -2.0, null, -1, 0f)
		{
		}
		
		/// <summary>
		/// <see cref="RenderingPixel"/> の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="color">
		/// 合成するピクセルの色。
		/// </param>
		/// <param name="d">
		/// ピクセルの深度。
		/// </param>
		/// <param name="blend">
		/// 他レイヤーとの合成方法。
		/// </param>
		/// <param name="objCode">
		/// オブジェクト識別IDプロパティ。
		/// </param>
		/// <param name="weight">
		/// 不透明度。
		/// </param>
		public RenderingPixel(Color color, double d, BlendMethod blend, int objCode, float weight)
			: this(color.B, color.G, color.R, color.A, d, blend, objCode, weight)
		{
		}

		/// <summary>
		/// <see cref="RenderingPixel"/> の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="bgra">
		/// 合成するピクセルのBgra成分。
		/// </param>
		/// <param name="d">
		/// ピクセルの深度。
		/// </param>
		/// <param name="blend">
		/// 他レイヤーとの合成方法。
		/// </param>
		/// <param name="objCode">
		/// オブジェクト識別IDプロパティ。
		/// </param>
		/// <param name="weight">
		/// 不透明度。
		/// </param>
		public RenderingPixel(byte[] bgra, double d, BlendMethod blend, int objCode, float weight)
			: this(bgra[0], bgra[1], bgra[2], bgra[3], d, blend, objCode, weight)
		{
		}

		/// <summary>
		/// <see cref="RenderingPixel"/> の新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="b">
		/// Blue成分。
		/// </param>
		/// <param name="g">
		/// Green成分。
		/// </param>
		/// <param name="r">
		/// Red成分。
		/// </param>
		/// <param name="a">
		/// Alpha成分。
		/// </param>
		/// <param name="d">
		/// ピクセルの深度。
		/// </param>
		/// <param name="blend">
		/// 他レイヤーとの合成方法。
		/// </param>
		/// <param name="objCode">
		/// オブジェクト識別IDプロパティ。
		/// </param>
		/// <param name="weight">
		/// 不透明度。
		/// </param>
		public RenderingPixel(byte b, byte g, byte r, byte a, double d, BlendMethod blend, int objCode, float weight)
		{
			// A fully transparent pixel keeps the default colour and object code -1 and gets depth
			// -2.0, the same as the parameterless constructor, so it counts as empty. RawDepth
			// stays 0 and the blend method stays null.
			if (a > 0)
			{
				tb = b; tg = g; tr = r; ta = a;
				code = objCode;
				w = weight;
				// Depth and RawDepth start out equal; RawDepth keeps the original value when Depth
				// is later changed.
				depth = rawDepth = d;
				method = blend;
			}
			else
			{
				depth = -2.0;
			}
		}

		/// <summary>
		/// Blue成分を取得または設定します。
		/// </summary>
		public byte B
		{
			get { return tb; }
			set { tb = value; }
		}

		/// <summary>
		/// Green成分を取得または設定します。
		/// </summary>
		public byte G
		{
			get { return tg; }
			set { tg = value; }
		}

		/// <summary>
		/// Red成分を取得または設定します。
		/// </summary>
		public byte R
		{
			get { return tr; }
			set { tr = value; }
		}

		/// <summary>
		/// Alpha成分を取得または設定します。
		/// </summary>
		public byte A
		{
			get { return ta; }
			set { ta = value; }
		}

		/// <summary>
		/// オブジェクト識別IDを取得または設定します。
		/// </summary>
		public int ObjectCode
		{
			get { return code; }
			set { code = value; }
		}
		
		/// <summary>
		/// 不透明度を取得または設定します。
		/// </summary>
		public float Weight
		{
			get { return w; }
			set { w = value; }
		}

		/// <summary>
		/// 深度を取得または設定します。
		/// </summary>
		public double Depth
		{
			get { return depth; }
			set { depth = value; }
		}

		/// <summary>
		/// 元の深度を取得または設定します。
		/// </summary>
		public double RawDepth
		{
			get { return rawDepth; }
			set { rawDepth = value; }
		}

		/// <summary>
		/// 描画モードの内容を取得または設定します。
		/// </summary>
		public BlendMethod BlendMethod
		{
			get { return method; }
			set { method = value; }
		}

		/// <summary>
		/// 描画モードに従って、指定された <see cref="RenderingPixel"/> のデータに他レイヤーのデータを合成します。
		/// </summary>
		/// <param name="data">
		/// 他レイヤーのピクセルのデータ。
		/// </param>
		/// <param name="pos">
		/// 他レイヤーのピクセルのデータ位置。
		/// </param>
		public void Blend(byte[] data, int pos)
		{
			// When the destination pixel already has alpha the layer's blend method is used; when
			// it is fully transparent the source is copied with Replace, so a blend mode never
			// mixes with empty pixels. method must be non-null whenever the destination alpha is
			// above 0.
			if (data[pos + 3] > 0)
				method(data, tr, tg, tb, ta, pos);
			else
				NiVE2.Drawing.Blend.Replace(data, tr, tg, tb, ta, pos);
		}
	}
}
