/*
 * Two IHistory implementations that replay stored operations through late-bound delegate calls.
 * OperateHistorySingle calls one delegate with either the undo or the redo argument array, while
 * OperateHistoryDual holds one delegate for each direction. Dispose in both walks the stored
 * arguments and disposes any IDisposable among them.
 */
using System;

namespace NiVE2.Utils.History
{
	internal class OperateHistorySingle : IHistory, System.IDisposable
	{
		private Delegate method;

		private object[] redoparams;

		private object[] undoparams;

		public OperateHistorySingle(Delegate doMethod, object[] undoPrams, object[] redoPrams)
		{
			method = doMethod;
			undoparams = undoPrams;
			redoparams = redoPrams;
		}

		public void Undo()
		{
			// DynamicInvoke matches the array elements to the delegate's parameters at run time; a
			// count or type mismatch throws.
			method.DynamicInvoke(undoparams);
		}

		public void Redo()
		{
			method.DynamicInvoke(redoparams);
		}

		private void ArrayDispose(Array array)
		{
			if (array != null)
				foreach (object o in array)
					if (o != null)
					{
						// Nested arrays are walked recursively before the element itself is
						// checked, so IDisposable items at any depth get disposed.
						ArrayDispose(o as Array);
						System.IDisposable d = o as System.IDisposable;
						if (d != null)
							try
							{
								// Exceptions from one Dispose are swallowed so the remaining
								// arguments are still disposed.
								d.Dispose();
							}
							catch
							{
							}
					}
		}

		public void Dispose()
		{
			ArrayDispose(undoparams);
			ArrayDispose(redoparams);
		}
	}

	internal class OperateHistoryDual : IHistory, System.IDisposable
	{
		private Delegate undo;

		private Delegate redo;

		private object[] undoparams;

		private object[] redoparams;

		public OperateHistoryDual(Delegate undoMethod, Delegate redoMethod, object[] undoPrams, object[] redoPrams)
		{
			undo = undoMethod;
			redo = redoMethod;
			undoparams = undoPrams;
			redoparams = redoPrams;
		}

		public void Undo()
		{
			// Same call pattern as the single-delegate form, except that each direction has its
			// own delegate.
			undo.DynamicInvoke(undoparams);
		}

		public void Redo()
		{
			redo.DynamicInvoke(redoparams);
		}

		private void ArrayDispose(Array array)
		{
			if (array != null)
				foreach (object o in array)
					if (o != null)
					{
						ArrayDispose(o as Array);
						System.IDisposable d = o as System.IDisposable;
						if (d != null)
							try
							{
								d.Dispose();
							}
							catch
							{
							}
					}
		}

		public void Dispose()
		{
			ArrayDispose(undoparams);
			ArrayDispose(redoparams);
		}
	}
}
