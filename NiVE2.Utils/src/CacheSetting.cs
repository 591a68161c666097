/*
 * Serializable holder of cache limits, a GC call count, a disk-cache switch and a swap folder. The
 * defaults are a 512 MiB memory cache, a 10 GiB swap limit and the settings folder as the swap
 * path.
 */
using System;

namespace NiVE2.Utils
{
	[Serializable]
	public class CacheSetting
	{
		public long MaxCacheSize
		{
			get { return mCacheSize; }
			set { mCacheSize = value; }
		}

		public long MaxSwapSize
		{
			get { return mSwapSize; }
			set { mSwapSize = value; }
		}

		public int GCCallCount
		{
			get { return gcCallCount; }
			set { gcCallCount = value; }
		}

		public bool EnableDiskCache
		{
			get { return enableDiskCache; }
			set { enableDiskCache = value; }
		}

		public string SwapPath
		{
			get { return swapPath; }
			set { swapPath = value; }
		}

		private long mCacheSize = 512 * 1024 * 1024;

		/// <summary>
		/// The first factor is cast to long before multiplying because 10 GiB exceeds the int
		/// range.
		/// </summary>
		private long mSwapSize = (long)10 * 1024 * 1024 * 1024;

		private int gcCallCount = 100;

		private bool enableDiskCache = true;

		private string swapPath = ReferenceData.SettingPath;

		public CacheSetting()
		{ }
	}
}
