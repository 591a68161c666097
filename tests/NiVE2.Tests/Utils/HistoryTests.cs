/*
 * Checks HistoryFactory entries: a single entry calls one delegate with its undo or redo
 * arguments, a dual entry calls a separate delegate for each, and disposing an entry disposes its
 * arguments.
 */
using System;
using System.Collections.Generic;
using NiVE2.Utils.History;
using Xunit;

namespace NiVE2.Tests.Utils
{
	public class HistoryTests
	{
		private class Resource : IDisposable
		{
			public bool Disposed;
			public void Dispose() { Disposed = true; }
		}

		[Fact]
		public void SingleAndDualCallTheirMethodsAndDisposeArguments()
		{
			var log = new List<string>();
			Action<string, int> set = (s, i) => log.Add(s + i);
			var single = HistoryFactory.MakeSingle(set, new object[] { "u", 1 }, new object[] { "r", 2 });
			single.Undo();
			single.Redo();

			var nested = new Resource();
			// The resource sits inside an inner array, so the test expects disposal to reach into
			// nested arrays and not stop at the null redo argument.
			var dual = HistoryFactory.MakeDual(new Action<object>(o => log.Add("undo")), new Action<object>(o => log.Add("redo")),
				new object[] { new object[] { nested } }, new object[] { null });
			dual.Redo();
			dual.Undo();
			dual.Dispose();

			Assert.Equal(new[] { "u1", "r2", "redo", "undo" }, log);
			Assert.True(nested.Disposed);
		}
	}
}
