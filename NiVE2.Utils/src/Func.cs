/*
 * Generic delegates that take one, two or three arguments and return a result.
 */
using System;

namespace NiVE2.Utils
{
	public delegate TResult Func<T, TResult>(T arg);

	public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);

	public delegate TResult Func<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);
}
