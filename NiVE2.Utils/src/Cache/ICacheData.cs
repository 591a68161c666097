using System;
using System.IO;

namespace NiVE2.Utils.Cache
{
	/// <summary>
	/// Data that a <see cref="CacheData"/> can write to its swap file and read back.
	/// </summary>
	public interface ICacheData : IDisposable
	{
		event EventHandler Disposed;

		long DataSize { get; }

		bool Swaped { get; }

		void SwapIn(Stream stream);

		void SwapOut(Stream stream);
	}
}
