using System;

namespace NiVE2.Utils.Cache
{
	/// <summary>
	/// Base of the cache containers. Each one registers with CacheManager, which asks it to swap
	/// out or release entries when memory runs short.
	/// </summary>
	public abstract class CacheDataCollection : IDisposable
	{
		public abstract long CacheDataSize { get; }

		public abstract long OnMemoryDataSize { get; }

		protected bool Disposed
		{
			get { return disposed; }
		}

		private bool disposed;

		protected CacheDataCollection()
		{
			CacheManager.Manager.AddCollection(this);
		}

		/// <summary>
		/// Swaps entries out to disk until about size bytes are freed; returns the bytes freed.
		/// </summary>
		internal abstract long SwapData(long size);

		/// <summary>
		/// Disposes entries until about size bytes are freed; returns the bytes freed.
		/// </summary>
		internal abstract long ReleaseData(long size);

		/// <summary>
		/// An entry of size bytes came back into memory from its swap file.
		/// </summary>
		internal abstract void SwapedIn(long size);

		public virtual void Dispose()
		{
			disposed = true;
			CacheManager.Manager.RemoveCollection(this);
		}
	}
}
