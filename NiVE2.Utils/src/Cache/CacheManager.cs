using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NiVE2.Utils.Cache
{
	/// <summary>
	/// Keeps the process's caches within its CacheSetting: counts the bytes cached in memory, on
	/// disk and held by temporary buffers, and has the collections swap out or release entries
	/// when memory runs short.
	/// </summary>
	public class CacheManager : IDisposable
	{
		public static CacheManager Manager
		{
			get { return manager; }
		}

		/// <summary>
		/// The host applies its CacheSetting here.
		/// </summary>
		public CacheSetting Setting
		{
			get { return setting; }
			set { setting = value; }
		}

		public string SwapPath
		{
			get
			{
				Directory.CreateDirectory(setting.SwapPath);
				return setting.SwapPath;
			}
		}

		private static CacheManager manager = new CacheManager();

		private object sync = new object();

		private CacheSetting setting = new CacheSetting();

		private long cacheSize;

		private long memorySize;

		private long swapSize;

		private int demandCount;

		private List<WeakReferenceCacheData> weakCache = new List<WeakReferenceCacheData>();

		private List<WeakReference> collections = new List<WeakReference>();

		private CacheManager()
		{ }

		internal void AddCollection(CacheDataCollection collection)
		{
			lock (sync)
				collections.Add(new WeakReference(collection));
		}

		internal void RemoveCollection(CacheDataCollection collection)
		{
			lock (sync)
				collections.RemoveAll(w => !w.IsAlive || w.Target == collection);
		}

		public void AddCache(long size)
		{
			Interlocked.Add(ref cacheSize, size);
		}

		public void RemoveCache(long size)
		{
			Interlocked.Add(ref cacheSize, -size);
		}

		/// <summary>
		/// size bytes of cached data come into memory; other entries make room for them.
		/// </summary>
		public void DemandMemory(long size)
		{
			Interlocked.Add(ref memorySize, size);
			MakeRoom(0);
		}

		public void ReleaseMemory(long size)
		{
			Interlocked.Add(ref memorySize, -size);
		}

		public void SwapOutData(long size)
		{
			Interlocked.Add(ref swapSize, size);
		}

		public void SwapInData(long size)
		{
			Interlocked.Add(ref swapSize, -size);
		}

		/// <summary>
		/// A temporary buffer of size bytes is about to be made; cached entries make room for it.
		/// Every GCCallCount calls, dead temporary buffers are collected first.
		/// </summary>
		public void DemandTemporalMemory(long size)
		{
			if (Interlocked.Increment(ref demandCount) >= setting.GCCallCount)
			{
				demandCount = 0;
				GC.Collect();
			}
			MakeRoom(size);
		}

		/// <summary>
		/// Counts data as held in memory for as long as it is alive.
		/// </summary>
		public void AddWeakCache(object data, long size)
		{
			lock (sync)
				weakCache.Add(new WeakReferenceCacheData(data, size));
		}

		public void RemoveWeakCache(object data)
		{
			lock (sync)
				weakCache.RemoveAll(w => !w.IsAlive || w.Target == data);
		}

		/// <summary>
		/// When the memory in use and extra pass MaxCacheSize, the collections swap entries out to
		/// disk while the swap has room, and release them otherwise. A collection busy on another
		/// thread is passed over.
		/// </summary>
		private void MakeRoom(long extra)
		{
			long over;
			List<CacheDataCollection> targets = new List<CacheDataCollection>();
			lock (sync)
			{
				weakCache.RemoveAll(w => !w.IsAlive);
				over = Interlocked.Read(ref memorySize) + extra - setting.MaxCacheSize;
				foreach (WeakReferenceCacheData w in weakCache)
					over += w.DataSize;
				if (over <= 0)
					return;
				foreach (WeakReference w in collections)
				{
					CacheDataCollection c = w.Target as CacheDataCollection;
					if (c != null)
						targets.Add(c);
				}
			}

			foreach (CacheDataCollection c in targets)
			{
				if (over <= 0 || !Monitor.TryEnter(c))
					continue;
				try
				{
					if (setting.EnableDiskCache && Interlocked.Read(ref swapSize) + over <= setting.MaxSwapSize)
						over -= c.SwapData(over);
					if (over > 0)
						over -= c.ReleaseData(over);
				}
				finally
				{
					Monitor.Exit(c);
				}
			}
		}

		/// <summary>
		/// Disposes every collection, which deletes their swap files, and forgets the temporary
		/// buffers.
		/// </summary>
		public void Dispose()
		{
			List<CacheDataCollection> targets = new List<CacheDataCollection>();
			lock (sync)
			{
				foreach (WeakReference w in collections)
				{
					CacheDataCollection c = w.Target as CacheDataCollection;
					if (c != null)
						targets.Add(c);
				}
				weakCache.Clear();
			}
			foreach (CacheDataCollection c in targets)
				c.Dispose();
		}
	}
}
