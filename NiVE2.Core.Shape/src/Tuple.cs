/*
 * Holds three values of independent types, set once by the constructor and exposed through
 * read-only properties.
 */
using System;

namespace NiVE2.Core.Shape
{
	class Tuple<T1, T2, T3>
	{
		public Tuple(T1 item1, T2 item2, T3 item3)
		{
			v1 = item1;
			v2 = item2;
			v3 = item3;
		}

		T1 v1 = default(T1);
		T2 v2 = default(T2);
		T3 v3 = default(T3);

		public T1 Item1
		{
			get { return this.v1; }
		}
		public T2 Item2
		{
			get { return this.v2; }
		}
		public T3 Item3
		{
			get { return this.v3; }
		}
	}
}
