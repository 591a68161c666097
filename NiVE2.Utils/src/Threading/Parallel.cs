/*
 * Parallel loop helpers that spread work over UseProcessorCount threads. When the count is 1, each
 * method runs everything on the calling thread. Otherwise it starts count minus one threads and
 * the calling thread joins in, with all of them pulling the next index, enumerator item or action
 * from shared state until none are left, then it waits for the started threads. Items are handed
 * out in order, but bodies may run and finish in any order, so bodies must tolerate concurrent
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NiVE2.Utils.Threading
{
	public static class Parallel
	{
		public static int UseProcessorCount
		{
			get
			{
				return processorCount;
			}

			set
			{
				// Clamped to the range from 1 to Environment.ProcessorCount; for example, 0
				// becomes 1, and 64 on an eight-core machine becomes 8.
				if (value < 1)
					processorCount = 1;
				else if (value > Environment.ProcessorCount)
					processorCount = Environment.ProcessorCount;
				else
					processorCount = value;
			}
		}

		public static bool CanMultiThreading
		{
			get
			{
				return processorCount > 1;
			}
		}

		public static void For(int fromInclusive, int toExclusive, Action<int> body)
		{
			// Read once so a change to UseProcessorCount during the call does not alter this run.
			int useCores = processorCount;
			int x;

			if (useCores == 1)
			{
				for (x = fromInclusive; x < toExclusive; x++)
					body(x);

				return;
			}

			// Starts one below the range because Interlocked.Increment returns the new value; with
			// fromInclusive 5, the first index taken is 5.
			int inc = fromInclusive - 1;
			var threads = new Thread[useCores - 1];
			int i;
			for (i = 0; i < threads.Length; ++i)
				(threads[i] = new Thread(delegate()
				{
					int work;
					while (true)
					{
						work = Interlocked.Increment(ref inc);
						// Each thread stops at the first index at or past the end, and every index
						// in the range is taken exactly once.
						if (work >= toExclusive)
							break;
						body(work);
					}
				})).Start();
			while (true)
			{
				x = Interlocked.Increment(ref inc);
				if (x >= toExclusive)
					break;
				body(x);
			}
			// Blocks until the workers finish their last bodies, so the method returns only after
			// all work is done.
			for (i = 0; i < threads.Length; i++)
				if (threads[i].IsAlive)
					threads[i].Join();
		}

		public static void For(int fromInclusive, int toExclusive, Action<int> body, Func<int, int> increment)
		{
			int useCores = processorCount;
			int x;

			if (useCores == 1)
			{
				for (x = fromInclusive; x < toExclusive; x = increment(x))
					body(x);

				return;
			}

			// Here the next index comes from a caller-supplied function, which is not atomic, so
			// reading and advancing it happen under this lock.
			object syncObj = new object();
			int inc = fromInclusive;
			var threads = new Thread[useCores - 1];
			int i;
			for (i = 0; i < threads.Length; ++i)
				(threads[i] = new Thread(delegate()
				{
					int work = 0;
					while (true)
					{
						Monitor.Enter(syncObj);
						work = inc;
						// increment runs under the lock once per handed-out value, including one
						// value past the end for each thread.
						inc = increment(inc);
						Monitor.Exit(syncObj);

						if (work >= toExclusive)
							break;
						body(work);
					}
				})).Start();
			while (true)
			{
				x = 0;
				Monitor.Enter(syncObj);
				x = inc;
				inc = increment(inc);
				Monitor.Exit(syncObj);

				if (x >= toExclusive)
					break;
				body(x);
			}

			for (i = 0; i < threads.Length; i++)
				if (threads[i].IsAlive)
					threads[i].Join();
		}

		public static void For(int fromInclusive, int toExclusive, Action<int> body, Func<int, int> increment, Func<int, int, bool> mutch)
		{
			int useCores = processorCount;
			int x;

			if (useCores == 1)
			{
				// mutch(x, toExclusive) decides whether x is still in range, in place of x <
				// toExclusive, so custom ranges such as a descending one with a decrementing
				// increment can be used.
				for (x = fromInclusive; mutch(x, toExclusive); x = increment(x))
					body(x);

				return;
			}

			object syncObj = new object();
			int inc = fromInclusive;
			var threads = new Thread[useCores - 1];
			int i;
			for (i = 0; i < threads.Length; ++i)
				(threads[i] = new Thread(delegate()
				{
					int work = 0;
					while (true)
					{
						Monitor.Enter(syncObj);
						work = inc;
						inc = increment(inc);
						Monitor.Exit(syncObj);

						if (!mutch(work, toExclusive))
							break;

						body(work);
					}
				})).Start();
			while (true)
			{
				x = 0;
				Monitor.Enter(syncObj);
				x = inc;
				inc = increment(inc);
				Monitor.Exit(syncObj);

				if (!mutch(x, toExclusive))
					break;

				body(x);
			}

			for (i = 0; i < threads.Length; i++)
				if (threads[i].IsAlive)
					threads[i].Join();
		}

		public static void ForStep4(int fromInclusive, int toExclusive, Action<int> body)
		{
			int useCores = processorCount;
			int x;

			if (useCores == 1)
			{
				for (x = fromInclusive; x < toExclusive; x += 4)
					body(x);

				return;
			}

			// Starts four below so the first Interlocked.Add yields fromInclusive; from 0 to 10
			// the indices are 0, 4 and 8, and 12 stops the loop.
			int inc = fromInclusive - 4;
			var threads = new Thread[useCores - 1];
			int i;
			for (i = 0; i < threads.Length; ++i)
				(threads[i] = new Thread(delegate()
				{
					int work;
					while (true)
					{
						work = Interlocked.Add(ref inc, 4);
						if (work >= toExclusive)
							break;

						body(work);
					}
				})).Start();
			while (true)
			{
				x = Interlocked.Add(ref inc, 4);
				if (x >= toExclusive)
					break;

				body(x);
			}

			for (i = 0; i < threads.Length; i++)
				if (threads[i].IsAlive)
					threads[i].Join();
		}

		public static void ForEach<T>(IEnumerable<T> source, Action<T> body)
		{
			int useCores = processorCount;
			int i;

			if (useCores == 1)
			{
				foreach (T t in source)
					body(t);

				return;
			}

			{
				// One enumerator is shared by all threads and also serves as the lock object, so
				// MoveNext and Current are read together under it.
				IEnumerator<T> @enum = source.GetEnumerator();
				var thread = new Thread[useCores - 1];
				for (i = 0; i < thread.Length; i++)
				{
					thread[i] = new Thread(delegate()
					{
						while (true)
						{
							Monitor.Enter(@enum);
							// The loop breaks while the lock is still held; the Monitor.Exit after
							// the loop releases it.
							if (!@enum.MoveNext())
								break;

							T t = @enum.Current;
							Monitor.Exit(@enum);

							// The body runs outside the lock so other threads can fetch items in
							// the meantime.
							body(t);
						}

						Monitor.Exit(@enum);
					});
					thread[i].Start();
				}

				while (true)
				{
					Monitor.Enter(@enum);
					if (!@enum.MoveNext())
						break;

					T t = @enum.Current;
					Monitor.Exit(@enum);

					body(t);
				}

				Monitor.Exit(@enum);

				for (i = 0; i < thread.Length; i++)
					if (thread[i].IsAlive)
						thread[i].Join();
			}
		}

		public static void Do(Action[] actions)
		{
			int useCores = processorCount;
			int i;

			if (useCores == 1)
			{
				for (i = 0; i < actions.Length; i++)
					actions[i]();

				return;
			}

			{
				// Same shared-counter scheme as For, over the indices of actions; starting at -1
				// makes the first increment yield 0.
				int inc = -1;
				var threads = new Thread[useCores - 1];
				for (i = 0; i < threads.Length; i++)
				{
					threads[i] = new Thread(delegate()
					{
						int work;
						while (true)
						{
							work = Interlocked.Increment(ref inc);
							if (work >= actions.Length)
								break;

							actions[work]();
						}
					});
					threads[i].Start();
				}

				int x;
				while (true)
				{
					x = Interlocked.Increment(ref inc);
					if (x >= actions.Length)
						break;

					actions[x]();
				}

				for (i = 0; i < threads.Length; i++)
					if (threads[i].IsAlive)
						threads[i].Join();
			}
		}

		private static int processorCount = Environment.ProcessorCount;
	}
}
