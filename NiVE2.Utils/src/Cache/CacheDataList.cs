using System;

namespace NiVE2.Utils.Cache
{
	/// <summary>
	/// A cache collection read by index; each entry is its own key.
	/// </summary>
	public class CacheDataList : CacheDataDictionary<CacheData>
	{
		public CacheData this[int index]
		{
			get { return GetKeys()[index]; }
		}

		public void AddCache(CacheData data)
		{
			AddCache(data, data);
		}

		/// <summary>
		/// Whether entry index is still held and not disposed.
		/// </summary>
		public bool CheckAlive(int index)
		{
			return index < Count && !this[index].Disposed;
		}
	}
}
