/*
 * Wraps a Bitmap as a cache entry that can be swapped out to a stream as PNG and read back,
 * reports a fixed size, and raises Disposed when freed. Image returns null while the entry is
 * swapped out, so SwapIn must follow SwapOut before the bitmap is used again.
 */
using System;
using System.IO;
using NiVE2.Utils.Cache;
using System.Drawing;
using System.Drawing.Imaging;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// <see cref="Bitmap"/> を格納する <see cref="ICacheData"/>
	/// </summary>
	class BitmapCacheData : ICacheData
	{
		#region フィールド

		long size;
		bool swaped;
		Bitmap img;

		#endregion

		#region 公開インタフェース

		public BitmapCacheData(Bitmap image)
		{
			this.img = image;
			// The size assumes four bytes per pixel whatever the pixel format, so 100 by 50 gives
			// 20000, and swapping does not change it.
			this.size = image.Width * image.Height * 4;
		}

		public Bitmap Image
		{
			get
			{
				if (this.swaped)
				{
					return null;
				}
				else
				{
					return this.img;
				}
			}
		}

		#endregion

		#region ICacheData メンバ

		public event EventHandler Disposed;

		public long DataSize
		{
			get { return this.size; }
		}

		public bool Swaped
		{
			get { return this.swaped; }
		}

		public void SwapIn(Stream stream)
		{
			this.img = new Bitmap(stream);
			this.swaped = false;
		}

		public void SwapOut(Stream stream)
		{
			img.Save(stream, ImageFormat.Png);
			img.Dispose();

			this.swaped = true;
		}

		#endregion

		protected void OnDisposed()
		{
			if(this.Disposed != null)
				this.Disposed(this, EventArgs.Empty);
		}

		#region IDisposable メンバ

		public void Dispose()
		{
			this.img.Dispose();
			this.OnDisposed();
		}

		#endregion
	}
}
