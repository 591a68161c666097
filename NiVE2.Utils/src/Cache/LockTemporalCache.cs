/*
 * Registers a byte count with CacheManager.Manager as a weak cache entry while locked, keyed by a
 * private object, so the manager counts that memory as taken. Lock, Unlock and ReAllocate keep at
 * most one registration at a time, and the finalizer drops it if Unlock was never called.
 */
using System;

namespace NiVE2.Utils.Cache
{
	public class LockTemporalCache
	{
		public long Size
		{
			get { return size; }
		}

		private long size;

		private bool locked;

		private object lockData;

		public LockTemporalCache(long dataSize)
		{
			size = dataSize;
			lockData = new object();
		}

		public void ReAllocate(long newSize)
		{
			if (locked)
			{
				// While locked, the old registration is dropped and a new one is made under the
				// new size.
				Unlock();
				size = newSize;
				Lock();
			}
			else
				size = newSize;
		}

		public void Lock()
		{
			if (!locked)
			{
				// Above 20 MiB, a full garbage collection runs first, with the size briefly added
				// as memory pressure.
				if (size > 20 * 1024 * 1024)
				{
					GC.AddMemoryPressure(size);
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();
					GC.RemoveMemoryPressure(size);
				}
				CacheManager.Manager.AddWeakCache(lockData, size);
				locked = true;
			}
		}

		public void Unlock()
		{
			if (locked)
			{
				CacheManager.Manager.RemoveWeakCache(lockData);
				locked = false;
			}
		}

		~LockTemporalCache()
		{
			Unlock();
		}
	}
}
