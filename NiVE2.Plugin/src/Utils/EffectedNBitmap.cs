/*
 * Pairs a bitmap with its Roi so both can be cached together. Cache size and swapping are passed
 * straight to the bitmap. Dispose releases the bitmap and then raises Disposed. Copy creates a new
 * bitmap and a new Roi built from the same Image and Interest values.
 */
using System;
using NiVE2.Drawing;

namespace NiVE2.Plugin.Utils
{
	public class EffectedNBitmap : NiVE2.Utils.Cache.ICacheData, IDisposable
	{
		private NBitmap img;
		private Roi r;

		public EffectedNBitmap(NBitmap image, Roi roi)
		{
			this.img = image;
			this.r = roi;
		}

		public NBitmap Image
		{
			get{ return img; }
		}

		public Roi Roi
		{
			get{ return r; }
		}

		public event EventHandler Disposed;

		#region ICacheData メンバ

		public long DataSize
		{
			// Size and swap state come only from the bitmap; the Roi adds nothing to the reported
			// size.
			get{ return this.img.DataSize; }
		}

		public bool Swaped
		{
			get{ return this.img.Swaped; }
		}

		public void SwapIn(System.IO.Stream stream)
		{
			img.SwapIn(stream);
		}

		public void SwapOut(System.IO.Stream stream)
		{
			img.SwapOut(stream);
		}

		#endregion

		#region IDisposable メンバ

		/// <summary>
		/// Each call disposes the bitmap if present and raises Disposed.
		/// </summary>
		public void Dispose()
		{
			if (img != null)
				img.Dispose();

			this.OnDisposed();
		}

		#endregion

		public EffectedNBitmap Copy()
		{
			return new EffectedNBitmap(this.img.Copy(), new Roi(this.r.Image, this.r.Interest));
		}

		private void OnDisposed()
		{
			if (this.Disposed != null)
				this.Disposed(this, EventArgs.Empty);
		}
	}
}
