using System;
using System.IO;

namespace NiVE2.Utils.Cache
{
	/// <summary>
	/// <see cref="CacheBlock"/> で管理されるキャッシュアイテムオブジェクトクラスです.
	/// </summary>
	internal class WeakReferenceCacheData : ICacheData, IDisposable
	{
		/// <summary>
		/// This is the size supplied by the caller, and it is kept after the data is collected.
		/// </summary>
		private long size;
		private WeakReference reference;

		/// <summary>
		/// <see cref="WeakReferenceCacheData"/> クラスのインスタンスを初期化します.
		/// </summary>
		/// <param name="data">キャッシュするデータ.</param>
		/// <param name="dataSize">キャッシュするデータのサイズ.</param>
		public WeakReferenceCacheData(object data, long dataSize)
		{
			this.reference = new WeakReference(data);
			this.size = dataSize;
		}

		/// <summary>
		/// キャッシュが生存しているかを取得します.
		/// </summary>
		public bool IsAlive
		{
			get{ return this.reference.IsAlive; }
		}

		/// <summary>
		/// キャッシュデータ本体を取得します.キャッシュの生存中のみ有効です.
		/// </summary>
		public object Target
		{
			// This becomes null once the data is collected, even right after IsAlive returned
			// true, so callers should check the returned value.
			get{ return this.reference.Target; }
		}

		private EventHandler disposedHandler;
		/// <summary>
		/// <see cref="WeakReferenceCacheData"/> が開放された際に呼ばれるイベントを設定または取得します.
		/// </summary>
		public event EventHandler Disposed
		{
			add
			{
				EventHandler x, y = this.disposedHandler;
				do
				{
					x = y;
					var z = (EventHandler)Delegate.Combine(x, value);
					// CompareExchange stores the combined handler only if the field still holds x.
					// If another thread changed it meanwhile, the loop retries from the new value,
					// so no subscription is lost without a lock.
					y = System.Threading.Interlocked.CompareExchange(ref this.disposedHandler, z, x);
				}
				while(x != y);
			}
			remove
			{
				EventHandler x, y = this.disposedHandler;
				do
				{
					x = y;
					var z = (EventHandler)Delegate.Remove(x, value);
					y = System.Threading.Interlocked.CompareExchange(ref this.disposedHandler, z, x);
				}
				while(x != y);
			}
		}

		/// <summary>
		/// キャッシュデータのサイズを取得します.
		/// </summary>
		public long DataSize
		{
			get{ return this.size; }
		}

		/// <summary>
		/// キャッシュデータを外部記憶装置に書き出し済みかを取得します.
		/// </summary>
		public bool Swaped
		{
			get{ return false; }
		}

		/// <summary>
		/// キャッシュデータを外部記憶装置から読み込みます.
		/// </summary>
		/// <param name="stream">外部記憶装置の <see cref="Stream"/> オブジェクト.</param>
		public void SwapIn(Stream stream)
		{
		}

		/// <summary>
		/// キャッシュデータを外部記憶装置に書き出します.
		/// </summary>
		/// <param name="stream">外部記憶装置の <see cref="Stream"/> オブジェクト.</param>
		public void SwapOut(Stream stream)
		{
		}
		
		/// <summary>
		/// キャッシュデータのｻｲｽﾞを再計算して登録します.
		/// </summary>
		/// <param name="alloc">追加するサイズ.</param>
		public void ReAlloc(long alloc)
		{
			// A negative alloc reduces the recorded size.
			this.size += alloc;
		}

		/// <summary>
		/// キャッシュデータを開放します.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
