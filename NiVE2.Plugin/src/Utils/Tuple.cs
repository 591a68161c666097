using System;

namespace NiVE2.Plugin.Utils
{
	/// <summary>
	/// Two values fixed at construction.
	/// </summary>
	public class Tuple<T1, T2>
	{
		private T1 v1;

		private T2 v2;

		public Tuple(T1 value1, T2 value2)
		{
			v1 = value1;
			v2 = value2;
		}

		public T1 Value1
		{
			get { return v1; }
		}

		public T2 Value2
		{
			get { return v2; }
		}
	}
}
