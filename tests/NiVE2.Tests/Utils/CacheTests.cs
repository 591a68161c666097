/*
 * Runs the cache classes against a 1000-byte budget with 400-byte test entries to check swapping
 * to disk and releasing. Block keeps its bytes until SwapOut writes them to the stream and drops
 * them, SwapIn reads them back, and Dispose only records that it ran. xUnit makes a new instance
 * for each test, so the constructor installs the small budget and a fresh swap directory before
 * every test, and Dispose restores the shared CacheManager setting and deletes the directory
 * afterwards.
 */
using System;
using System.IO;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using Xunit;

namespace NiVE2.Tests.Utils
{
	public class CacheTests : IDisposable
	{
		private class Block : ICacheData
		{
			public byte[] Bytes;
			public bool IsDisposed;
			public event EventHandler Disposed;
			public Block(byte value) { Bytes = new byte[400]; for (int i = 0; i < Bytes.Length; i++) Bytes[i] = value; }
			public long DataSize { get { return 400; } }
			public bool Swaped { get { return Bytes == null; } }
			public void SwapIn(Stream stream) { Bytes = new byte[400]; stream.Read(Bytes, 0, 400); }
			public void SwapOut(Stream stream) { stream.Write(Bytes, 0, 400); Bytes = null; }
			public void Dispose() { IsDisposed = true; }
		}

		/// <summary>
		/// Field initializers run before the constructor body replaces the setting, so this holds
		/// the setting in force before the test.
		/// </summary>
		private readonly CacheSetting saved = CacheManager.Manager.Setting;
		private readonly string swap = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public CacheTests()
		{
			// Temporary buffers of earlier tests count against the budget until they are collected.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			CacheManager.Manager.Setting = new CacheSetting() { MaxCacheSize = 1000, SwapPath = swap };
		}

		public void Dispose()
		{
			CacheManager.Manager.Setting = saved;
			Directory.Delete(swap, true);
		}

		[Fact]
		public void OverBudgetSwapsOutToDiskAndLockBringsItBack()
		{
			var cache = new CacheDataDictionary<int>();
			var blocks = new Block[3];
			for (int i = 0; i < 3; i++)
				cache.AddCache(new CacheData(blocks[i] = new Block((byte)(i + 1))), i);

			// Three 400-byte entries total 1200, over the 1000 budget, so one entry is swapped out
			// to a single .cache file and 800 bytes stay in memory; the test expects entry 1 to be
			// the one swapped out.
			Assert.False(cache[1].OnMemory);
			Assert.Null(blocks[1].Bytes);
			Assert.Single(Directory.GetFiles(swap, "*.cache"));
			Assert.Equal(800, cache.OnMemoryDataSize);

			cache[1].LockData();
			Assert.True(cache[1].OnMemory);
			// Another entry made room for it, and it counts in memory again.
			Assert.Equal(800, cache.OnMemoryDataSize);
			Assert.All(blocks[1].Bytes, b => Assert.Equal(2, b));
			cache[1].UnlockData();
			cache.Dispose();
			// Disposing the collection removes its swap file.
			Assert.Empty(Directory.GetFiles(swap, "*.cache"));
		}

		[Fact]
		public void TemporalLockReleasesEntriesWithoutDiskCache()
		{
			// This changes the setting object the constructor installed for this test.
			CacheManager.Manager.Setting.EnableDiskCache = false;
			var cache = new CacheDataList();
			var blocks = new Block[2];
			for (int i = 0; i < 2; i++)
				cache.AddCache(new CacheData(blocks[i] = new Block(1)));

			var temporal = new LockTemporalCache(500);
			temporal.Lock();
			// Locking 500 bytes of temporary memory with 800 bytes cached makes 1300, over 1000;
			// with the disk cache off, one 400-byte entry is disposed and removed, bringing the
			// total to 900.
			CacheManager.Manager.DemandTemporalMemory(0);

			Assert.Equal(1, cache.Count);
			Assert.True(cache.CheckAlive(0));
			Assert.False(blocks[0].IsDisposed);
			Assert.True(blocks[1].IsDisposed);
			temporal.Unlock();
			cache.Dispose();

			// A lone entry is released as well.
			var single = new CacheDataList();
			single.AddCache(new CacheData(blocks[0] = new Block(1)));
			temporal = new LockTemporalCache(700);
			temporal.Lock();
			// 400 bytes cached plus 700 locked is 1100, over the budget, so the only entry is
			// released too.
			CacheManager.Manager.DemandTemporalMemory(0);
			Assert.Equal(0, single.Count);
			Assert.True(blocks[0].IsDisposed);
			temporal.Unlock();
			single.Dispose();
		}
	}
}
