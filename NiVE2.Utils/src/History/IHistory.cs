using System;

namespace NiVE2.Utils.History
{
	/// <summary>
	/// One undoable operation.
	/// </summary>
	public interface IHistory : IDisposable
	{
		void Undo();

		void Redo();
	}
}
