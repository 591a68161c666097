/*
 * Holds a float copy of an NBitmap's bytes, four values per pixel, so that work can be done at
 * float precision. CopyTo writes the values back, turning each one into a byte through
 * Util.CastToByte.
 */
using System;
using System.Windows.Forms;
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils
{
	class FloatingBitmap
	{
		#region フィールド

		int w;
		int h;
		float[] data;

		#endregion

		#region プロパティ

		public FloatingBitmap(NBitmap image)
		{
			this.w = image.Width;
			this.h = image.Height;
			byte[] idata = image.GetData();
			data = new float[idata.Length];
			for(int i = 0; i < data.Length; i++)
			{
				data[i] = idata[i];
			}
		}

		public FloatingBitmap(int width, int height)
		{
			this.w = width;
			this.h = height;
			data = new float[width * height * 4];
		}

		/// <summary>
		/// 横幅
		/// </summary>
		public int Width
		{
			get { return this.w; }
		}

		/// <summary>
		/// 縦幅
		/// </summary>
		public int Height
		{
			get { return this.h; }
		}

		/// <summary>
		/// メモリ使用量(Byte)
		/// </summary>
		public int DataSize
		{
			// Counts four floats of four bytes each per pixel, so 10 by 10 gives 1600 bytes.
			get { return this.w * this.h * 4 * 4; }
		}

		public float[] GetData()
		{
			return this.data;
		}

		#endregion

		#region 実装メソッド

		public void CopyTo(NBitmap image)
		{
			byte[] idata = image.GetData();
			for(int i = 0; i < idata.Length; i++)
			{
				idata[i] = Util.CastToByte(data[i]);
			}
		}

		#endregion
	}
}
