/*
 * Builds IHistory objects: MakeSingle uses one delegate for both directions with separate argument
 * arrays, and MakeDual uses separate undo and redo delegates.
 */
using System;

namespace NiVE2.Utils.History
{
	public static class HistoryFactory
	{
		public static IHistory MakeSingle(Delegate doMethod, object[] undo, object[] redo)
		{
			return new OperateHistorySingle(doMethod, undo, redo);
		}

		public static IHistory MakeDual(Delegate undoMethod, Delegate redoMethod, object[] undo, object[] redo)
		{
			return new OperateHistoryDual(undoMethod, redoMethod, undo, redo);
		}
	}
}
