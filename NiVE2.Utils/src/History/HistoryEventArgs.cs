/*
 * Event data that carries an IHistory item together with a message string, both fixed at
 * construction.
 */
using System;

namespace NiVE2.Utils.History
{
	public class HistoryEventArgs : EventArgs
	{
		public string Message
		{
			get { return mes; }
		}

		public IHistory History
		{
			get { return his; }
		}

		private string mes;

		private IHistory his;

		public HistoryEventArgs(IHistory history, string message)
		{
			his = history;
			mes = message;
		}
	}
}
