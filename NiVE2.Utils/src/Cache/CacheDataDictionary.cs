/*
 * Keeps CacheData entries under keys of type T and tracks two totals: the size of all entries and
 * the size of those resident in memory, mirroring each change into CacheManager.Manager. A reverse
 * dictionary from entry to key lets removal by entry, and the entries' event handlers, find the
 * key. SwapData and ReleaseData receive a byte target and walk the keys round-robin from a shared
 * cursor, swapping out or deleting unlocked entries until the target is met. An entry that gets a
 * new owner or is disposed raises an event that removes it here.
 */
using System;
using System.Collections.Generic;

namespace NiVE2.Utils.Cache
{
	public class CacheDataDictionary<T> : CacheDataCollection
	{
		public override long CacheDataSize
		{
			get { return cacheDataSize; }
		}

		public override long OnMemoryDataSize
		{
			get { return onMemoryDataSize; }
		}

		public int Count
		{
			get { return cache.Count; }
		}

		public CacheData this[T key]
		{
			get { return cache[key]; }
		}

		/// <summary>
		/// Position of the last entry visited by SwapData or ReleaseData; the next pass starts just
		/// after it.
		/// </summary>
		private int cacheCursor;

		private long cacheDataSize;

		private long onMemoryDataSize;
		
		private object sync;

		private Dictionary<T, CacheData> cache;

		private Dictionary<CacheData, T> icache;

		public CacheDataDictionary()
		{
			sync = new object();
			cache = new Dictionary<T, CacheData>();
			icache = new Dictionary<CacheData, T>();
		}

		public void AddCache(CacheData data, T key)
		{
			// The entry is taken out of the manager's weak cache before it is counted as a regular
			// cache entry here.
			CacheManager.Manager.RemoveWeakCache(data);

			lock (sync)
				if (data.OnMemory)
				{
					CacheManager.Manager.DemandMemory(data.DataSize);
					onMemoryDataSize += data.DataSize;
				}

			lock (this)
			{
				CacheManager.Manager.AddCache(data.DataSize);
				cacheDataSize += data.DataSize;
				// A duplicate key, or an entry already held here, makes Add throw.
				cache.Add(key, data);
				icache.Add(data, key);
				// SetParent runs before subscribing; if data had another owner, CacheParentChanged
				// makes that owner remove it first.
				data.SetParent(this);
				data.CacheParentChanged += new EventHandler(data_CacheParentChanged);
				data.CacheDataDisposed += new EventHandler(data_CacheDataDisposed);
			}
		}

		public void RemoveCache(T key)
		{
			lock (this)
			{
				if (cache.ContainsKey(key))
				{
					CacheData data = cache[key];
					// Memory is released only for resident entries, mirroring AddCache.
					if (data.OnMemory)
					{
						CacheManager.Manager.ReleaseMemory(data.DataSize);
						onMemoryDataSize -= data.DataSize;
					}
					// The parent is cleared before the handlers are detached, and SetParent(null)
					// raises no event, so this removal does not re-enter itself.
					data.SetParent(null);
					data.CacheDataDisposed -= new EventHandler(data_CacheDataDisposed);
					data.CacheParentChanged -= new EventHandler(data_CacheParentChanged);
					cacheDataSize -= data.DataSize;
					CacheManager.Manager.RemoveCache(data.DataSize);
					cache.Remove(key);
					icache.Remove(data);
				}
			}
		}

		public void RemoveCache(CacheData data)
		{
			// Entries not held here are ignored.
			if (icache.ContainsKey(data))
				RemoveCache(icache[data]);
		}

		public void ClearCache(bool dispose)
		{
			lock (this)
			{
				// Keys are copied so the dictionary is not enumerated while entries are detached
				// or disposed.
				T[] keys = new T[cache.Count];
				cache.Keys.CopyTo(keys, 0);
				for (int i = 0; i < keys.Length; i++)
				{
					cache[keys[i]].CacheDataDisposed -= new EventHandler(data_CacheDataDisposed);
					cache[keys[i]].CacheParentChanged -= new EventHandler(data_CacheParentChanged);
					if (dispose)
						cache[keys[i]].Dispose();
				}

				// The totals are handed back to the manager in one call each rather than per
				// entry.
				CacheManager.Manager.ReleaseMemory(onMemoryDataSize);
				CacheManager.Manager.RemoveCache(cacheDataSize);
				cacheDataSize = 0;
				onMemoryDataSize = 0;
				cache.Clear();
				icache.Clear();
			}
		}

		public bool ContainsKey(T key)
		{
			return cache.ContainsKey(key);
		}

		public T[] GetKeys()
		{
			T[] keys = new T[cache.Count];
			cache.Keys.CopyTo(keys, 0);
			return keys;
		}

		/// <summary>
		/// Swaps out resident, unlocked entries until at least size bytes have moved to disk and
		/// returns the bytes freed. The result may be less than size if too few entries qualify,
		/// and is 0 when the collection is empty. Example: with four keys and cacheCursor 1, the
		/// pass visits keys 2, 3, 0 and then 1.
		/// </summary>
		internal override long SwapData(long size)
		{
			if (cache.Count > 0)
			{
				T[] keys = new T[cache.Count];

				cache.Keys.CopyTo(keys, 0);

				int index = cacheCursor % keys.Length;
				int next = (index + 1) % keys.Length;

				long swapedLength = 0;
				// Stops after one full circle or once enough bytes are freed; the entry at the
				// cursor itself is visited last.
				int visited = 0;
				while (visited++ < keys.Length && size > swapedLength)
				{
					if (cache[keys[next]].Locked == false && cache[keys[next]].OnMemory == true)
					{
						cache[keys[next]].SwapOut();
						swapedLength += cache[keys[next]].DataSize;
					}
					cacheCursor = next;
					next = (next + 1) % keys.Length;
				}
				// Each SwapOut has already released its memory with the manager; only the local
				// resident total is adjusted here.
				onMemoryDataSize -= swapedLength;
				return swapedLength;
			}
			else
				return 0;
		}

		/// <summary>
		/// Removes and disposes unlocked entries whose SuppressDelete is false until their DataSize
		/// adds up to at least size, and returns that total. It visits entries in the same order as
		/// SwapData.
		/// </summary>
		internal override long ReleaseData(long size)
		{
			if (cache.Count > 0)
			{
				T[] keys = new T[cache.Count];

				cache.Keys.CopyTo(keys, 0);

				int index = cacheCursor % keys.Length;
				int next = (index + 1) % keys.Length;

				long releaseLength = 0;
				int visited = 0;
				while (visited++ < keys.Length && size > releaseLength)
				{
					try
					{
						// The walk indexes into the copied key array, so removing from cache
						// inside the loop does not disturb it.
						if (cache[keys[next]].Locked == false && cache[keys[next]].SuppressDelete == false)
						{
							CacheData data = cache[keys[next]];
							releaseLength += cache[keys[next]].DataSize;
							if (data.OnMemory)
							{
								CacheManager.Manager.ReleaseMemory(data.DataSize);
								onMemoryDataSize -= data.DataSize;
							}
							data.SetParent(null);
							data.CacheDataDisposed -= new EventHandler(data_CacheDataDisposed);
							data.CacheParentChanged -= new EventHandler(data_CacheParentChanged);
							cacheDataSize -= data.DataSize;
							CacheManager.Manager.RemoveCache(data.DataSize);
							cache.Remove(keys[next]);
							icache.Remove(data);
							data.Dispose();
						}
						// This is set inside the try, so the cursor does not advance onto an entry
						// whose removal threw; the exception is dropped and the walk moves on.
						cacheCursor = next;
					}
					catch
					{
					}
					next = (next + 1) % keys.Length;
				}
				return releaseLength;
			}
			else
				return 0;
		}

		/// <summary>
		/// Called by an entry's SwapIn, which has already claimed the memory with the manager.
		/// </summary>
		internal override void SwapedIn(long size)
		{
			onMemoryDataSize += size;
		}

		/// <summary>
		/// Raised when the entry is added to another collection, so it leaves this one.
		/// </summary>
		private void data_CacheParentChanged(object sender, EventArgs e)
		{
			RemoveCache((CacheData)sender);
		}

		private void data_CacheDataDisposed(object sender, EventArgs e)
		{
			RemoveCache((CacheData)sender);
		}

		public override void Dispose()
		{
			lock (sync)
			{
				if (!Disposed)
				{
					base.Dispose();

					// Each resident entry's memory is released one at a time, and every entry not
					// yet disposed is disposed, which also deletes its swap file if it has one.
					T[] keys = new T[cache.Count];
					cache.Keys.CopyTo(keys, 0);
					for (int i = 0; i < keys.Length; i++)
					{
						cache[keys[i]].CacheDataDisposed -= new EventHandler(data_CacheDataDisposed);
						cache[keys[i]].CacheParentChanged -= new EventHandler(data_CacheParentChanged);
						if (cache[keys[i]].OnMemory)
							CacheManager.Manager.ReleaseMemory(cache[keys[i]].DataSize);
						if (!cache[keys[i]].Disposed)
							cache[keys[i]].Dispose();
					}
					CacheManager.Manager.RemoveCache(cacheDataSize);
					cacheDataSize = 0;
					onMemoryDataSize = 0;
					cache.Clear();
					icache.Clear();
				}
			}
		}
	}
}
