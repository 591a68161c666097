/*
 * Wraps one ICacheData item and moves its contents between memory and a swap file, reporting
 * memory demand, memory release and swap-file sizes to CacheManager.Manager. The constructor
 * reserves a random ".cache" file name in the manager's swap folder but creates no file; SwapOut
 * writes that file, and SwapIn reads it back and deletes it. Swapping happens only while a parent
 * CacheDataCollection is set, and SwapIn also reports the restored size to that parent. When the
 * wrapped item raises its own Disposed event, this wrapper passes it on through CacheDataDisposed.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace NiVE2.Utils.Cache
{
	public class CacheData:IDisposable
	{
		internal event EventHandler CacheParentChanged;
		
		internal event EventHandler CacheDataDisposed;

		public long DataSize
		{
			get { return size; }
		}

		public bool Locked
		{
			get { return locked; }
		}

		public bool OnMemory
		{
			get { return onMemory; }
		}

		public bool Disposed
		{
			get { return disposed; }
		}

		/// <summary>
		/// Reads and writes the field named delete; the dictionary's ReleaseData skips entries
		/// where this is true.
		/// </summary>
		public bool SuppressDelete
		{
			get { return delete; }
			set { delete = value; }
		}

		public ICacheData Data
		{
			get { return cache; }
		}

		private object sync;
		
		private long size;
		
		private string swapPath = "";
		
		private bool locked;

		private bool onMemory;

		private bool disposed;

		private bool delete;

		private ICacheData cache;

		private CacheDataCollection parentCollection;

		public CacheData(ICacheData data)
		{
			cache = data;
			size = data.DataSize;
			onMemory = !data.Swaped;
			sync = new object();
			cache.Disposed += new EventHandler(cache_Disposed);
			swapPath = Path.Combine(CacheManager.Manager.SwapPath, Path.GetRandomFileName() + ".cache");

			// Draws again until the name does not clash with an existing file in the swap folder.
			while (File.Exists(swapPath))
				swapPath = Path.Combine(CacheManager.Manager.SwapPath, Path.GetRandomFileName() + ".cache");
		}

		public void LockData()
		{
			// The flag is set before swapping in, so the dictionary's SwapData and ReleaseData
			// skip this entry from then on.
			locked = true;

			SwapIn();
		}

		public void UnlockData()
		{
			locked = false;
		}

		internal void SwapIn()
		{
			lock (sync)
			{
				if (onMemory == false)
				{
					if (parentCollection != null)
					{
						CacheManager.Manager.DemandMemory(size);
						using (FileStream fs = new FileStream(swapPath, FileMode.Open, FileAccess.Read))
							cache.SwapIn(fs);
						FileInfo fi = new FileInfo(swapPath);
						CacheManager.Manager.SwapInData(fi.Length);
						File.Delete(swapPath);
						onMemory = true;
						parentCollection.SwapedIn(size);
					}
				}
			}
		}

		internal void SwapOut()
		{
			lock (sync)
			{
				if (onMemory == true)
				{
					if (parentCollection != null)
					{
						// Memory is released and the flag cleared before the file is written.
						CacheManager.Manager.ReleaseMemory(size);
						onMemory = false;
						using (FileStream fs = new FileStream(swapPath, FileMode.Create, FileAccess.ReadWrite))
							cache.SwapOut(fs);
						// The file length, not DataSize, is reported as swap usage, matching what
						// SwapIn and Dispose later subtract.
						FileInfo fi = new FileInfo(swapPath);
						CacheManager.Manager.SwapOutData(fi.Length);
					}
				}
			}
		}

		internal void SetParent(CacheDataCollection parent)
		{
			lock (sync)
			{
				// The event fires only when the entry moves from one owner to another, and the old
				// owner's handler removes the entry from itself; clearing with null or a first
				// assignment raises nothing.
				if (parent != null && parentCollection != null)
					OnCacheParentChanged();

				parentCollection = parent;
			}
		}

		private void OnCacheParentChanged()
		{
			if (CacheParentChanged != null)
				CacheParentChanged(this, EventArgs.Empty);
		}

		private void OnCacheDataDisposed()
		{
			if (CacheDataDisposed != null)
				CacheDataDisposed(this, EventArgs.Empty);
		}

		private void cache_Disposed(object sender, EventArgs e)
		{
			disposed = true;
			OnCacheDataDisposed();
		}

		public void Dispose()
		{
			lock (sync)
			{
				if (cache != null && !disposed)
				{
					// A swapped-out entry still has its file on disk, so the file's length is
					// taken off swap usage and the file is deleted.
					if (!onMemory)
					{
						FileInfo fi = new FileInfo(swapPath);
						CacheManager.Manager.SwapInData(fi.Length);
						File.Delete(swapPath);
					}
					// Unsubscribing first keeps the item's Disposed event from raising
					// CacheDataDisposed during this call.
					cache.Disposed -= new EventHandler(cache_Disposed);
					cache.Dispose();
					disposed = true;
				}
			}
		}
	}
}
