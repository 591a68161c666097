/*
 * Provides the built-in functions and named constants for a small script language, and calls them
 * by name. The static constructor builds two tables once. Each table maps a script function name
 * to every public static overload found by reflection, stored with its parameter types. Callers
 * first check a name and its arguments with DefinedStaticMethod or DefinedInstanceMethod, then run
 * it with CallStaticMethod or CallInstanceMethod. GetMethod picks the overload from the runtime
 * types of the arguments. Vertex overloads apply the scalar math to X, Y and Z separately.
 * Instance functions get the Executer inserted as their first argument.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using NiVE2.CodeDom.Expression;
using NiVE2.Drawing;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2.CodeDom.PropertyScript
{
	static class Util
	{
		/// <summary>
		/// Reserved words of the script language, matched case-sensitively by IsKeyword.
		/// </summary>
		static readonly string[] KeywordArray = new string[]
		{
			"function", 
			"break", 
			"case", 
			"catch", 
			"continue", 
			"default", 
			"do", 
			"else", 
			"false", 
			"finally", 
			"for", 
			"foreach", 
			"goto", 
			"if", 
			"new", 
			"null", 
			"return", 
			"throw", 
			"true", 
			"try"
		};
		/// <summary>
		/// Maps a script function name to its overloads, each stored as its parameter types plus
		/// its MethodInfo, in the order GetMethodTuple found them. It is filled in the static
		/// constructor and only read afterwards.
		/// </summary>
		static readonly Dictionary<string, Tuple<Type[], MethodInfo>[]> StaticFunction = null;
		/// <summary>
		/// Same layout as StaticFunction, but every registered method has an Executer parameter,
		/// which CallInstanceMethod fills in, so its parameter count is one more than the script
		/// argument count.
		/// </summary>
		static readonly Dictionary<string, Tuple<Type[], MethodInfo>[]> InstanceFunction = null;
		/// <summary>
		/// Named constants a script can use. Every value stored here is a double.
		/// </summary>
		public static readonly Dictionary<string, object> ConstValue = null;

		/// <summary>
		/// Runs once, before the first use of Util, so the tables are complete before any lookup.
		/// Script names can differ from the method names, for example "ceil" maps to Math.Ceiling.
		/// </summary>
		static Util()
		{
			// static function
			StaticFunction = new Dictionary<string, Tuple<Type[], MethodInfo>[]>();
			// math
			StaticFunction.Add("abs", GetMethodTuple("Abs", typeof(System.Math), typeof(Util)));
			// Math is listed before Util, so the Math overloads come first in each array. For a
			// double argument, the exact-match pass in GetMethod therefore finds Math.Sin(double)
			// before any Util Vertex overload is tried.
			StaticFunction.Add("sin", GetMethodTuple("Sin", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("cos", GetMethodTuple("Cos", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("tan", GetMethodTuple("Tan", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("asin", GetMethodTuple("Asin", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("acos", GetMethodTuple("Acos", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("atan", GetMethodTuple("Atan", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("atan2", GetMethodTuple("Atan2", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("sqrt", GetMethodTuple("Sqrt", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("exp", GetMethodTuple("Exp", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("pow", GetMethodTuple("Pow", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("log", GetMethodTuple("Log", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("log10", GetMethodTuple("Log10", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("ceil", GetMethodTuple("Ceiling", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("floor", GetMethodTuple("Floor", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("min", GetMethodTuple("Min", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("max", GetMethodTuple("Max", typeof(System.Math), typeof(Util)));
			StaticFunction.Add("sign", GetMethodTuple("Sign", typeof(System.Math), typeof(Util)));
			// Only Util is searched here, so script "round" always rounds midpoints away from zero
			// and never uses the default midpoint rounding of Math.Round(double).
			StaticFunction.Add("round", GetMethodTuple("Round", typeof(Util)));
			StaticFunction.Add("dot", GetMethodTuple("DotProduct", typeof(Util)));
			StaticFunction.Add("cross", GetMethodTuple("CrossProduct", typeof(Util)));
			StaticFunction.Add("length", GetMethodTuple("Length", typeof(Util)));
			StaticFunction.Add("normalize", GetMethodTuple("Normalize", typeof(Util)));
			StaticFunction.Add("clamp", GetMethodTuple("Clamp", typeof(Util)));
			StaticFunction.Add("step", GetMethodTuple("Step", typeof(Util)));
			// Only the double overloads are registered, so these tests accept a double argument
			// and no Vertex.
			StaticFunction.Add("isNaN", GetMethodTuple("IsNaN", typeof(double)));
			StaticFunction.Add("isInfinity", GetMethodTuple("IsInfinity", typeof(double)));
			StaticFunction.Add("isPositiveInfinity", GetMethodTuple("IsPositiveInfinity", typeof(double)));
			StaticFunction.Add("isNegativeInfinity", GetMethodTuple("IsNegativeInfinity", typeof(double)));
			// string
			StaticFunction.Add("strLen", GetMethodTuple("StrLen", typeof(Util)));
			StaticFunction.Add("contains", GetMethodTuple("Contains", typeof(Util)));
			StaticFunction.Add("indexOf", GetMethodTuple("IndexOf", typeof(Util)));
			StaticFunction.Add("lastIndexOf", GetMethodTuple("LastIndexOf", typeof(Util)));
			StaticFunction.Add("startsWith", GetMethodTuple("StartsWith", typeof(Util)));
			StaticFunction.Add("endsWith", GetMethodTuple("EndsWith", typeof(Util)));
			StaticFunction.Add("replace", GetMethodTuple("Replace", typeof(Util)));
			StaticFunction.Add("trim", GetMethodTuple("Trim", typeof(Util)));
			StaticFunction.Add("substring", GetMethodTuple("Substring", typeof(Util)));
			StaticFunction.Add("toUpper", GetMethodTuple("ToUpper", typeof(Util)));
			StaticFunction.Add("toLower", GetMethodTuple("ToLower", typeof(Util)));
			// convert
			StaticFunction.Add("toString", GetMethodTuple("ConvertToString", typeof(Util)));
			StaticFunction.Add("toDouble", GetMethodTuple("ConvertToDouble", typeof(Util)));
			StaticFunction.Add("toBool", GetMethodTuple("ConvertToBool", typeof(Util)));
			StaticFunction.Add("toVertex", GetMethodTuple("ConvertToVertex", typeof(Util)));
			// check
			StaticFunction.Add("isDouble", GetMethodTuple("IsDouble", typeof(Util)));
			StaticFunction.Add("isString", GetMethodTuple("IsString", typeof(Util)));
			StaticFunction.Add("isBool", GetMethodTuple("IsBool", typeof(Util)));
			StaticFunction.Add("isVertex", GetMethodTuple("IsVertex", typeof(Util)));
			// other
			StaticFunction.Add("ease", GetMethodTuple("Ease", typeof(Util)));
			StaticFunction.Add("linear", GetMethodTuple("Linear", typeof(Util)));
			StaticFunction.Add("smoothStep", GetMethodTuple("SmoothStep", typeof(Util)));

			// instance function
			InstanceFunction = new Dictionary<string, Tuple<Type[], MethodInfo>[]>();
			// project info
			InstanceFunction.Add("getProperty", GetMethodTuple("GetProperty", typeof(Util)));
			InstanceFunction.Add("timeToFrames", GetMethodTuple("TimeToFrames", typeof(Util)));
			InstanceFunction.Add("framesToTime", GetMethodTuple("FramesToTime", typeof(Util)));
			InstanceFunction.Add("timeToTimecode", GetMethodTuple("TimeToTimecode", typeof(Util)));
			InstanceFunction.Add("getEffectInfo", GetMethodTuple("GetEffectInfo", typeof(Util)));
			InstanceFunction.Add("getLayerInfo", GetMethodTuple("GetLayerInfo", typeof(Util)));
			InstanceFunction.Add("getCompInfo", GetMethodTuple("GetCompositionInfo", typeof(Util)));
			// random
			InstanceFunction.Add("seedRandom", GetMethodTuple("SeedRandom", typeof(Util)));
			InstanceFunction.Add("random", GetMethodTuple("Random", typeof(Util)));
			InstanceFunction.Add("wiggle", GetMethodTuple("Wiggle", typeof(Util)));

			// A name with zero overloads means GetMethodTuple found no public static method of
			// that name. Throwing here, with the script name as the message, makes the type
			// initializer fail instead of leaving a function that can never match. Only
			// StaticFunction is checked.
			foreach (string key in StaticFunction.Keys)
				if (StaticFunction[key].Length <= 0)
					throw new Exception(key);

			// const
			ConstValue = new Dictionary<string, object>();
			ConstValue.Add("PI", Math.PI);
			ConstValue.Add("E", Math.E);
			ConstValue.Add("SQRT1_2", Math.Sqrt(0.5));
			ConstValue.Add("SQRT2", Math.Sqrt(2));
			ConstValue.Add("LN10", Math.Log(10));
			ConstValue.Add("LN2", Math.Log(2));
			// Math.Log(value, base), so this is log base 10 of e, about 0.4343. LOG2E below is
			// about 1.4427.
			ConstValue.Add("LOG10E", Math.Log(Math.E, 10));
			ConstValue.Add("LOG2E", Math.Log(Math.E, 2));
		}

		public static bool IsKeyword(string val)
		{
			// Uses ordinal, case-sensitive equality, so "if" is a keyword and "If" is not.
			return Array.Exists(KeywordArray, delegate(string x) { return x.Equals(val); });
		}

		public static bool IsNumber(object value)
		{
			// Only a boxed double counts as a number. An int or float value returns false.
			return (value is double);
		}

		public static bool ContainsConst(string name)
		{
			return ConstValue.ContainsKey(name);
		}

		public static object CallStaticMethod(string name, object[] param)
		{
			if (StaticFunction.ContainsKey(name))
			{
				// Chooses an overload from the runtime types of the arguments. Because of that,
				// each element of param must be non-null, or GetType throws inside GetMethod.
				Tuple<Type[], MethodInfo> method = GetMethod(StaticFunction[name], param, false);
				// Returns null for an unknown name or when no overload matches. MethodInfo.Invoke
				// also returns null for a void method, so a null result does not by itself mean
				// failure.
				if (method != null)
					return method.Value2.Invoke(null, param);
			}

			return null;
		}

		public static bool DefinedStaticMethod(string name, object[] param)
		{
			// With param null, only the name is checked. With param given, the same overload
			// choice as CallStaticMethod is made.
			return (StaticFunction.ContainsKey(name) && (param == null || GetMethod(StaticFunction[name], param, false) != null));
		}

		public static bool DefinedStaticMethod(string name, int count)
		{
			// Checks arity only, ignoring types. This lets a caller test a call before its
			// argument values are known.
			if (StaticFunction.ContainsKey(name))
			{
				foreach (Tuple<Type[], MethodInfo> method in StaticFunction[name])
					if (method.Value1.Length == count)
						return true;
			}

			return false;
		}

		public static object CallInstanceMethod(string name, object[] param, Executer executer)
		{
			// Matching is done on the script arguments alone. GetMethod skips the Executer
			// parameter when it compares types.
			if (InstanceFunction.ContainsKey(name))
			{
				Tuple<Type[], MethodInfo> method = GetMethod(InstanceFunction[name], param, true);
				if (method != null)
				{
					// Builds the argument array in the order [executer, script args...], matching
					// the leading Executer parameter of every instance method. Invoke is given
					// null because the methods are static.
					List<object> temp = new List<object>();
					temp.Add(executer);
					temp.AddRange(param);
					return method.Value2.Invoke(null, temp.ToArray());
				}
			}

			return null;
		}

		public static bool DefinedInstanceMethod(string name, object[] param)
		{
			// Works like DefinedStaticMethod, but against the instance table, so the Executer slot
			// is allowed for.
			return (InstanceFunction.ContainsKey(name) && (param == null || GetMethod(InstanceFunction[name], param, true) != null));
		}

		public static bool DefinedInstanceMethod(string name, int count)
		{
			// Adds one to count for the Executer parameter. For example, script random(5) has
			// count 1 and matches Random(Executer, double), which has 2 parameters.
			if (InstanceFunction.ContainsKey(name))
			{
				foreach (Tuple<Type[], MethodInfo> method in InstanceFunction[name])
					if (method.Value1.Length == (count + 1))
						return true;
			}

			return false;
		}

		/// <summary>
		/// Makes two passes over the overloads in stored order, and the first method that passes
		/// wins. Pass one needs every parameter type to equal the argument's runtime type exactly.
		/// Pass two also lets a parameter of type object accept any argument. For example,
		/// toString(1.0) finds no exact overload, so pass two picks ConvertToString(object).
		/// </summary>
		static Tuple<Type[], MethodInfo> GetMethod(Tuple<Type[], MethodInfo>[] methods, object[] param, bool instance)
		{
			// exact match
			for (int i = 0; i < methods.Length; i++)
			{
				// Parameter count must equal the argument count. In instance mode it must be one
				// more, for the Executer.
				if ((!instance && methods[i].Value1.Length == param.Length) || (instance && methods[i].Value1.Length == (param.Length + 1)))
				{
					bool flag = true;
					int index = 0;
					foreach (Type type in methods[i].Value1)
					{
						// Any parameter of type Executer is skipped without advancing index, so
						// script arguments line up with the remaining parameters.
						if (instance && type.Equals(typeof(Executer)))
							continue;

						// Compares types with Equals, so there is no widening or conversion. A
						// double argument never matches an int or float parameter.
						if (!type.Equals(param[index].GetType()))
						{
							flag = false;
							break;
						}

						index++;
					}

					if (flag)
						return methods[i];
				}
			}

			//implicit type conversion
			for (int i = 0; i < methods.Length; i++)
			{
				// Runs only if pass one found nothing. That ordering keeps exact overloads ahead
				// of object ones, for example IndexOf(string, object) versus a string-typed
				// overload.
				if ((!instance && methods[i].Value1.Length == param.Length) || (instance && methods[i].Value1.Length == (param.Length + 1)))
				{
					bool flag = true;
					int index = 0;
					foreach (Type type in methods[i].Value1)
					{
						if (instance && type.Equals(typeof(Executer)))
							continue;

						// An object parameter accepts any argument type. Every other parameter
						// still needs an exact type match.
						if (!typeof(object).Equals(type) && !type.Equals(param[index].GetType()))
						{
							flag = false;
							break;
						}

						index++;
					}

					if (flag)
						return methods[i];
				}
			}

			// Returns null when no overload of a matching arity has compatible types.
			return null;
		}

		/// <summary>
		/// Returns true when the counts are equal and each parameter type equals the argument's
		/// runtime type or is object. Unlike GetMethod, it has no handling for Executer.
		/// </summary>
		static bool CheckParam(object[] param, Type[] type)
		{
			if (type.Length == param.Length)
			{
				for (int i = 0; i < type.Length; i++)
					if (!type[i].Equals(param[i].GetType()) && !typeof(object).Equals(type[i]))
						return false;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Collects the public static methods named name from each listed type, in argument order,
		/// recording each method's parameter types for later matching. It returns an empty array
		/// when nothing matches, which the static constructor then rejects.
		/// </summary>
		static Tuple<Type[], MethodInfo>[] GetMethodTuple(string name, params Type[] types)
		{
			var list = new List<Tuple<Type[], MethodInfo>>();
			foreach (Type type in types)
			{
				// Only public methods are returned, so private helpers such as ProcessingVertex
				// and the private TimeToTimecode overload are never exposed to scripts.
				var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public);
				var result = Array.FindAll(methods, x => name.Equals(x.Name));
				for (int i = 0; i < result.Length; i++)
				{
					var parameter = result[i].GetParameters();
					var mTypes = new Type[parameter.Length];
					for (int j = 0; j < parameter.Length; j++)
						mTypes[j] = parameter[j].ParameterType;

					list.Add(new Tuple<Type[], MethodInfo>(mTypes, result[i]));
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Applies a scalar function to X, Y and Z separately and builds a new Vertex. The
		/// overloads below differ only in where Vertex and double arguments sit. A double is reused
		/// for every component, and a Vertex supplies the matching component.
		/// </summary>
		static NiVE2.Drawing.Vertex ProcessingVertex(Vertex v, Func<double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v.X), func(v.Y), func(v.Z));
		}

		/// <summary>
		/// The double is the second argument of func for every component. For example,
		/// Pow(Vertex(1,2,3), 2) gives (1,4,9).
		/// </summary>
		static Vertex ProcessingVertex(NiVE2.Drawing.Vertex v, double d, Func<double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v.X, d), func(v.Y, d), func(v.Z, d));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(double d, NiVE2.Drawing.Vertex v, Func<double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(d, v.X), func(d, v.Y), func(d, v.Z));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(NiVE2.Drawing.Vertex v1, NiVE2.Drawing.Vertex v2, Func<double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v1.X, v2.X), func(v1.Y, v2.Y), func(v1.Z, v2.Z));
		}

		/// <summary>
		/// For three-argument functions, each position is either one shared double or the matching
		/// component of a Vertex, in the order the parameters are declared.
		/// </summary>
		static NiVE2.Drawing.Vertex ProcessingVertex(NiVE2.Drawing.Vertex v, double d1, double d2, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v.X, d1, d2), func(v.Y, d1, d2), func(v.Z, d1, d2));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(double d1, NiVE2.Drawing.Vertex v, double d2, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(d1, v.X, d2), func(d1, v.Y, d2), func(d1, v.Z, d2));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(double d1, double d2, NiVE2.Drawing.Vertex v, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(d1, d2, v.X), func(d1, d2, v.Y), func(d1, d2, v.Z));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(NiVE2.Drawing.Vertex v1, NiVE2.Drawing.Vertex v2, double d, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v1.X, v2.X, d), func(v1.Y, v2.Y, d), func(v1.Z, v2.Z, d));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(NiVE2.Drawing.Vertex v1, double d, NiVE2.Drawing.Vertex v2, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v1.X, d, v2.X), func(v1.Y, d, v2.Y), func(v1.Z, d, v2.Z));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(double d, NiVE2.Drawing.Vertex v1, NiVE2.Drawing.Vertex v2, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(d, v1.X, v2.X), func(d, v1.Y, v2.Y), func(d, v1.Z, v2.Z));
		}

		static NiVE2.Drawing.Vertex ProcessingVertex(NiVE2.Drawing.Vertex v1, NiVE2.Drawing.Vertex v2, NiVE2.Drawing.Vertex v3, Func<double, double, double, double> func)
		{
			Debug.Assert(func != null);

			return new Vertex(func(v1.X, v2.X, v3.X), func(v1.Y, v2.Y, v3.Y), func(v1.Z, v2.Z, v3.Z));
		}

		/// <summary>
		/// Each Vertex overload here and below applies the Math function to every component. For
		/// example, Abs(Vertex(-1,2,-3)) gives (1,2,3).
		/// </summary>
		public static Vertex Abs(Vertex v)
		{
			return ProcessingVertex(v, Math.Abs);
		}

		public static Vertex Sin(Vertex v)
		{
			return ProcessingVertex(v, Math.Sin);
		}

		public static Vertex Cos(Vertex v)
		{
			return ProcessingVertex(v, Math.Cos);
		}

		public static Vertex Tan(Vertex v)
		{
			return ProcessingVertex(v, Math.Tan);
		}

		public static Vertex Asin(Vertex v)
		{
			return ProcessingVertex(v, Math.Asin);
		}

		public static Vertex Acos(Vertex v)
		{
			return ProcessingVertex(v, Math.Acos);
		}

		public static Vertex Atan(Vertex v)
		{
			return ProcessingVertex(v, Math.Atan);
		}

		/// <summary>
		/// Argument order follows Math.Atan2(y, x). A double y or x is paired with every component
		/// of the other Vertex.
		/// </summary>
		public static Vertex Atan2(Vertex y, double x)
		{
			return ProcessingVertex(y, x, Math.Atan2);
		}

		public static Vertex Atan2(double y, Vertex x)
		{
			return ProcessingVertex(y, x, Math.Atan2);
		}

		public static Vertex Atan2(Vertex y, Vertex x)
		{
			return ProcessingVertex(y, x, Math.Atan2);
		}

		public static Vertex Sqrt(Vertex v)
		{
			return ProcessingVertex(v, Math.Sqrt);
		}

		public static Vertex Exp(Vertex v)
		{
			return ProcessingVertex(v, Math.Exp);
		}

		/// <summary>
		/// Math.Pow(x, y) per component. A double exponent is shared, so Pow(Vertex(2,3,4), 2)
		/// gives (4,9,16).
		/// </summary>
		public static Vertex Pow(Vertex x, double y)
		{
			return ProcessingVertex(x, y, Math.Pow);
		}

		public static Vertex Pow(double x, Vertex y)
		{
			return ProcessingVertex(x, y, Math.Pow);
		}

		public static Vertex Pow(Vertex x, Vertex y)
		{
			return ProcessingVertex(x, y, Math.Pow);
		}

		public static Vertex Log(Vertex v)
		{
			return ProcessingVertex(v, Math.Log);
		}

		/// <summary>
		/// Math.Log(a, newBase) per component. For example, Log(Vertex(8,4,2), 2) gives (3,2,1).
		/// </summary>
		public static Vertex Log(Vertex a, double newBase)
		{
			return ProcessingVertex(a, newBase, Math.Log);
		}

		public static Vertex Log(double a, Vertex newBase)
		{
			return ProcessingVertex(a, newBase, Math.Log);
		}

		public static Vertex Log(Vertex a, Vertex newBase)
		{
			return ProcessingVertex(a, newBase, Math.Log);
		}

		public static Vertex Log10(Vertex v)
		{
			return ProcessingVertex(v, Math.Log10);
		}

		public static Vertex Ceiling(Vertex v)
		{
			return ProcessingVertex(v, Math.Ceiling);
		}

		public static Vertex Floor(Vertex v)
		{
			return ProcessingVertex(v, Math.Floor);
		}

		/// <summary>
		/// Takes the minimum per component. For example, Min(Vertex(1,5,3), 2) gives (1,2,2). Max
		/// below mirrors this.
		/// </summary>
		public static Vertex Min(Vertex a, double b)
		{
			return ProcessingVertex(a, b, Math.Min);
		}

		public static Vertex Min(double a, Vertex b)
		{
			return ProcessingVertex(a, b, Math.Min);
		}

		public static Vertex Min(Vertex a, Vertex b)
		{
			return ProcessingVertex(a, b, Math.Min);
		}

		public static Vertex Max(Vertex a, double b)
		{
			return ProcessingVertex(a, b, Math.Max);
		}

		public static Vertex Max(double a, Vertex b)
		{
			return ProcessingVertex(a, b, Math.Max);
		}

		public static Vertex Max(Vertex a, Vertex b)
		{
			return ProcessingVertex(a, b, Math.Max);
		}

		/// <summary>
		/// A lambda is needed because Math.Sign returns an int. Math.Sign throws
		/// ArithmeticException for a NaN component.
		/// </summary>
		public static Vertex Sign(Vertex v)
		{
			return ProcessingVertex(v, delegate(double x) { return Math.Sign(x); });
		}

		public static double Round(double a)
		{
			// Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3, where the default
			// of Math.Round would give 2 and -2.
			return Math.Round(a, MidpointRounding.AwayFromZero);
		}
		public static double Round(double a, double digit)
		{
			// digit is truncated to an int, so 1.9 means 1 digit. Math.Round throws
			// ArgumentOutOfRangeException when the digit count is outside 0 to 15.
			return Math.Round(a, (int)digit, MidpointRounding.AwayFromZero);
		}

		public static Vertex Round(Vertex v)
		{
			// The method group Round resolves to Round(double), matching Func<double,double>, so
			// each component rounds away from zero.
			return ProcessingVertex(v, Round);
		}

		public static Vertex Round(Vertex v, double digit)
		{
			return ProcessingVertex(v, digit, Round);
		}

		/// <summary>
		/// The scalar a is rounded to a different digit count per component. For example, a=1.2345
		/// with digit (0,1,2) gives (1,1.2,1.23).
		/// </summary>
		public static Vertex Round(double a, Vertex digit)
		{
			return ProcessingVertex(a, digit, Round);
		}

		public static Vertex Round(Vertex v, Vertex digit)
		{
			return ProcessingVertex(v, digit, Round);
		}

		public static double DotProduct(Vertex a, Vertex b)
		{
			return a.DotProduct(b);
		}

		public static Vertex CrossProduct(Vertex a, Vertex b)
		{
			return Vertex.CrossProduct(a, b);
		}

		public static double Length(Vertex v)
		{
			return v.GetLength();
		}

		public static double Length(Vertex a, Vertex b)
		{
			// Distance between two points: the length of a minus b.
			return Vertex.Subtract(a, b).GetLength();
		}

		public static Vertex Normalize(Vertex v)
		{
			// Normalizes v in place through Vertex.Normalize and returns it.
			v.Normalize();
			return v;
		}

		public static double Clamp(double value, double limit1, double limit2)
		{
			// The limits may come in either order. For example, Clamp(12, 10, 0) uses max 10 and
			// min 0 and gives 10, while Clamp(5, 10, 0) gives 5.
			double max = Math.Max(limit1, limit2);
			double min = Math.Min(limit1, limit2);
			return Math.Max(Math.Min(value, max), min);
		}

		public static Vertex Clamp(Vertex value, double limit1, double limit2)
		{
			double max = Math.Max(limit1, limit2);
			double min = Math.Min(limit1, limit2);
			// The scalar limits are ordered first, then each component is clamped through the
			// Vertex Min and Max overloads.
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(double value, Vertex limit1, double limit2)
		{
			// With Vertex limits, ordering happens per component, so each axis gets its own range.
			// A double value is spread over all three axes by Min.
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(double value, double limit1, Vertex limit2)
		{
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(Vertex value, Vertex limit1, double limit2)
		{
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(Vertex value, double limit1, Vertex limit2)
		{
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(double value, Vertex limit1, Vertex limit2)
		{
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		public static Vertex Clamp(Vertex value, Vertex limit1, Vertex limit2)
		{
			Vertex max = Max(limit1, limit2);
			Vertex min = Min(limit1, limit2);
			return Max(Min(value, max), min);
		}

		/// <summary>
		/// Returns 0 when x is less than edge, otherwise 1. For example, Step(2, 1) is 0 and
		/// Step(1, 1) is 1.
		/// </summary>
		public static double Step(double edge, double x)
		{
			return x < edge ? 0.0 : 1;
		}

		public static Vertex Step(Vertex edge, double x)
		{
			// The Vertex is the edge per component and x is shared. For example,
			// Step(Vertex(0,1,2), 1) gives (1,1,0).
			return ProcessingVertex(edge, x, Step);
		}

		public static Vertex Step(double edge, Vertex x)
		{
			return ProcessingVertex(edge, x, Step);
		}

		public static Vertex Step(Vertex edge, Vertex x)
		{
			return ProcessingVertex(edge, x, Step);
		}

		public static double Linear(double value1, double value2, double x)
		{
			// value1 is paired with position 0 and value2 with position 1, and x is passed as the
			// position along that range.
			return ValueInterpolationMethod.Linear(0, value1, 1, value2, x);
		}

		public static Vertex Linear(double value1, double value2, Vertex x)
		{
			// The method group resolves to Linear(double, double, double). Each Vertex argument
			// supplies its component and each double is shared.
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(Vertex value1, double value2, double x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(double value1, Vertex value2, double x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(Vertex value1, double value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(double value1, Vertex value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(Vertex value1, Vertex value2, double x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static Vertex Linear(Vertex value1, Vertex value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, Linear);
		}

		public static double SmoothStep(double value1, double value2, double x)
		{
			// Forwards to ExpressionUtils.SmoothStep. The Vertex overloads below apply it per
			// component through ProcessingVertex.
			return ExpressionUtils.SmoothStep(value1, value2, x);
		}

		public static Vertex SmoothStep(double value1, double value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(Vertex value1, double value2, double x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(double value1, Vertex value2, double x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(Vertex value1, double value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(double value1, Vertex value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(Vertex value1, Vertex value2, double x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static Vertex SmoothStep(Vertex value1, Vertex value2, Vertex x)
		{
			return ProcessingVertex(value1, value2, x, ExpressionUtils.SmoothStep);
		}

		public static double StrLen(string s)
		{
			// Counts text elements rather than UTF-16 code units, so a surrogate pair or a base
			// letter with combining marks counts as 1. Substring below indexes by code units
			// instead.
			var info = new StringInfo(s);
			return info.LengthInTextElements;
		}

		public static bool Contains(string s, object value)
		{
			// The value is converted with ToString, so a number is searched for in its string
			// form. For example, contains("x1.5", 1.5) is true when the current culture writes 1.5
			// with a period.
			return s.Contains(value.ToString());
		}

		public static double IndexOf(string s, object value)
		{
			// Returns -1 as a double when value is not found.
			return s.IndexOf(value.ToString());
		}

		public static double LastIndexOf(string s, object value)
		{
			return s.LastIndexOf(value.ToString());
		}

		public static bool StartsWith(string s, object value)
		{
			return s.StartsWith(value.ToString());
		}

		public static bool EndsWith(string s, object value)
		{
			return s.EndsWith(value.ToString());
		}

		public static string Replace(string s, string oldValue, string newValue)
		{
			// All three parameters are typed string, so a number argument matches no overload.
			// DefinedStaticMethod then reports false and CallStaticMethod returns null.
			return s.Replace(oldValue, newValue);
		}

		public static string Trim(string s)
		{
			return s.Trim();
		}

		public static string Substring(string s, double startIndex)
		{
			// Out-of-range starts return an empty string instead of throwing. For example, ("abc",
			// 1) gives "bc" and ("abc", 3) gives "". A fractional start is truncated.
			if (0 <= startIndex && startIndex < s.Length)
				return s.Substring((int)startIndex);

			return "";
		}

		public static string Substring(string s, double startIndex, double length)
		{
			// The range is checked before the values are truncated. For example, ("abc", 1.5, 1.5)
			// passes with 3 ≤ 3 and is cut to (1, 1), giving "b". ("abc", 1, 3) fails the check
			// and gives "".
			if (0 <= startIndex && 0 <= length && (startIndex + length) <= s.Length)
				return s.Substring((int)startIndex, (int)length);

			return "";
		}

		public static string ToUpper(string s)
		{
			// Uses the current culture's casing rules, as does ToLower.
			return s.ToUpper();
		}

		public static string ToLower(string s)
		{
			return s.ToLower();
		}

		public static string ConvertToString(object o)
		{
			// Formatting follows the object's own ToString, so a double uses the current culture.
			return o.ToString();
		}

		public static double ConvertToDouble(object o)
		{
			return Convert.ToDouble(o);
		}

		public static bool ConvertToBool(object o)
		{
			return Convert.ToBoolean(o);
		}

		public static Vertex ConvertToVertex(object o)
		{
			if (o is string)
			{
				string s = (string)o;
				// The string must start with '[' and end with ']'. Otherwise it is treated as a
				// plain number below.
				if (s.Length > 0 && s[0] == '[' && s[s.Length - 1] == ']')
				{
					// Strips the brackets. "[]" leaves an empty string and falls through to new
					// Vertex().
					s = s.Substring(1, s.Length - 2);
					if (s.Length > 0)
					{
						var values = s.Split(',');
						var data = new double[values.Length];
						for (int i = 0; i < data.Length; i++)
							data[i] = Convert.ToDouble(values[i]);

						// Missing components become 0. For example, "[4]" gives (4,0,0) and
						// "[4,5]" gives (4,5,0).
						switch (data.Length)
						{
							case 1:
								return new Vertex(data[0], 0, 0);
							case 2:
								return new Vertex(data[0], data[1], 0);
							default:
								// Any entries past the third are parsed but ignored. For example,
								// "[1,2,3,4]" gives (1,2,3).
								return new Vertex(data[0], data[1], data[2]);
						}
					}

					return new Vertex();
				}
			}

			// A non-bracketed value, including a bool or a numeric string, becomes (value, 0, 0).
			// For example, "7" gives (7,0,0).
			return new Vertex(Convert.ToDouble(o), 0, 0);
		}

		public static bool IsDouble(object o)
		{
			// This check and the three below test the runtime type exactly as GetMethod sees it.
			return (o is double);
		}

		public static bool IsString(object o)
		{
			return (o is string);
		}

		public static bool IsBool(object o)
		{
			return (o is bool);
		}

		public static bool IsVertex(object o)
		{
			return (o is Vertex);
		}

		public static double Ease(double time1, double value1, double time2, double value2, double time, double ease)
		{
			// Both overloads forward unchanged to ExpressionUtils.Ease. Only the value arguments
			// may be Vertex, and the times and ease stay double.
			return ExpressionUtils.Ease(time1, value1, time2, value2, time, ease);
		}

		public static Vertex Ease(double time1, Vertex value1, double time2, Vertex value2, double time, double ease)
		{
			return ExpressionUtils.Ease(time1, value1, time2, value2, time, ease);
		}

		public static object GetProperty(Executer executer, string propertyName)
		{
			// The short form passes empty strings as the layer and effect names, and Executer
			// decides what they mean. Overloads of GetEffectInfo and GetLayerInfo follow the same
			// pattern.
			return executer.GetProperty("", "", propertyName);
		}

		public static object GetProperty(Executer executer, string layerName, string effectName, string propertyName)
		{
			return executer.GetProperty(layerName, effectName, propertyName);
		}

		public static object GetEffectInfo(Executer executer, string infoName)
		{
			return executer.GetEffectInfo("", "", infoName);
		}

		public static object GetEffectInfo(Executer executer, string effectName, string infoName)
		{
			return executer.GetEffectInfo("", effectName, infoName);
		}

		public static object GetEffectInfo(Executer executer, string layerName, string effectName, string infoName)
		{
			return executer.GetEffectInfo(layerName, effectName, infoName);
		}

		public static object GetLayerInfo(Executer executer, string infoName)
		{
			return executer.GetLayerInfo("", infoName);
		}

		public static object GetLayerInfo(Executer executer, string layerName, string infoName)
		{
			return executer.GetLayerInfo(layerName, infoName);
		}

		public static object GetCompositionInfo(Executer executer, string infoName)
		{
			return executer.GetCompositionInfo(infoName);
		}

		public static void SeedRandom(Executer executer, double seed)
		{
			// The double's hash code becomes the int seed, so equal seeds always give the same
			// sequence.
			executer.SetSeed(seed.GetHashCode());
		}

		public static void SeedRandom(Executer executer, double seed, double time)
		{
			// Adds the two hash codes, which wraps on overflow in an unchecked context. Different
			// seed and time pairs can therefore produce the same seed.
			executer.SetSeed(seed.GetHashCode() + time.GetHashCode());
		}

		public static double Random(Executer executer)
		{
			return executer.GetRandom();
		}

		public static double Random(Executer executer, double maxValue)
		{
			// A single bound is the maximum, with 0 as the minimum.
			return executer.GetRandom(0, maxValue);
		}

		public static double Random(Executer executer, double minValue, double maxValue)
		{
			return executer.GetRandom(minValue, maxValue);
		}

		public static double Wiggle(Executer executer, double x, double oct, double value, double amp)
		{
			// Reduces x into the range 0 to less than 360 before Executer.Wiggle is called. C# %
			// keeps the sign of the dividend, so -30 becomes -30 and is then shifted to 330, and
			// 725 becomes 5. The overloads below repeat this step.
			x %= 360;
			if (x < 0)
				x += 360;

			return executer.Wiggle(x, oct, value, amp);
		}

		public static Vertex Wiggle(Executer executer, double x, double oct, Vertex value, Vertex amp)
		{
			x %= 360;
			if (x < 0)
				x += 360;

			return executer.Wiggle(x, oct, value, amp);
		}

		public static Vertex Wiggle(Executer executer, double x, double oct, Vertex value, double amp)
		{
			x %= 360;
			if (x < 0)
				x += 360;

			return executer.Wiggle(x, oct, value, amp);
		}

		public static Vertex Wiggle(Executer executer, double x, double oct, double value, Vertex amp)
		{
			x %= 360;
			if (x < 0)
				x += 360;

			return executer.Wiggle(x, oct, value, amp);
		}

		public static double TimeToFrames(Executer executer, double time)
		{
			// Rounds to 3 decimals before flooring to absorb binary error. For example, 0.1 × 30
			// is 3.0000000000000004, which rounds to 3, giving 3 frames.
			return Math.Floor(Math.Round(time * executer.Composition.FrameRate, 3, MidpointRounding.AwayFromZero));
		}

		public static double TimeToFrames(Executer executer, double time, bool isDuration)
		{
			// When isDuration is set, it rounds up instead of down. For example, 0.1 s at 29.97
			// fps is 2.997, giving 3 as a duration and 2 otherwise. Without the 3-decimal
			// rounding, 0.1 s at 30 fps would ceil to 4.
			return (isDuration ? Math.Ceiling(Math.Round(time * executer.Composition.FrameRate, 3, MidpointRounding.AwayFromZero)) : Math.Floor(Math.Round(time * executer.Composition.FrameRate, 3, MidpointRounding.AwayFromZero)));
		}

		public static double TimeToFrames(Executer executer, double time, double frameRate)
		{
			// executer is not read here. It is still declared because CallInstanceMethod always
			// supplies it first, and GetMethod matches on that extra parameter.
			return Math.Floor(Math.Round(time * frameRate, 3, MidpointRounding.AwayFromZero));
		}

		public static double TimeToFrames(Executer executer, double time, double frameRate, bool isDuration)
		{
			return (isDuration ? Math.Ceiling(Math.Round(time * frameRate, 3, MidpointRounding.AwayFromZero)) : Math.Floor(Math.Round(time * frameRate, 3, MidpointRounding.AwayFromZero)));
		}

		public static double FramesToTime(Executer executer, double frames)
		{
			// Divides by the composition frame rate. A frame rate of zero gives infinity or NaN
			// instead of an exception.
			return frames / executer.Composition.FrameRate;
		}

		public static double FramesToTime(Executer executer, double frames, double frameRate)
		{
			return frames / frameRate;
		}

		public static string TimeToTimecode(Executer executer, double time)
		{
			// These public overloads pass executer only for dispatch, then fill in the composition
			// frame rate where none is given and delegate to the private formatter.
			return TimeToTimecode(time, executer.Composition.FrameRate, false);
		}

		public static string TimeToTimecode(Executer executer, double time, bool isDuration)
		{
			return TimeToTimecode(time, executer.Composition.FrameRate, isDuration);
		}

		public static string TimeToTimecode(Executer executer, double time, double frameRate)
		{
			return TimeToTimecode(time, frameRate, false);
		}

		public static string TimeToTimecode(Executer executer, double time, double frameRate, bool isDuration)
		{
			return TimeToTimecode(time, frameRate, isDuration);
		}

		/// <summary>
		/// Formats as H:MM:SS:FF. Hours are not padded and can exceed two digits. For example,
		/// 3725.5 s at 30 fps gives "1:02:05:15".
		/// </summary>
		static string TimeToTimecode(double time, double frameRate, bool isDuration)
		{
			StringBuilder builder = new StringBuilder();
			// A negative time gets a "-" prefix and is then formatted as positive, so -1.5 s at 30
			// fps gives "-0:00:01:15".
			if (time < 0.0)
			{
				time *= -1;
				builder.Append("-");
			}

			// Whole seconds are truncated, and the fractional remainder becomes the frame count
			// below.
			long s = (long)time;
			// Uses the same 3-decimal rounding as TimeToFrames, with ceiling for durations and
			// floor otherwise.
			long f = (isDuration ? (long)Math.Ceiling(Math.Round((time - s) * frameRate, 3, MidpointRounding.AwayFromZero)) : (long)Math.Floor(Math.Round((time - s) * frameRate, 3, MidpointRounding.AwayFromZero)));
			// Carries a full second when rounding produced frameRate frames or more. For example,
			// 1.999 s at 30 fps as a duration gives 29.97, which ceils to 30 and carries to
			// "0:00:02:00". Without isDuration the result is "0:00:01:29".
			if (f >= frameRate)
			{
				long sTemp = (long)(f / frameRate);
				s += sTemp;
				f -= (long)(sTemp * frameRate);
			}

			// Hours first, then the remainder is reduced to minutes and seconds. Minutes, seconds
			// and frames are zero-padded to at least two digits.
			builder.Append((s / 3600) + ":");
			s %= 3600;
			builder.Append((s / 60).ToString("d2") + ":");
			s %= 60;
			builder.Append(s.ToString("d2") + ":" + f.ToString("d2"));
			return builder.ToString();
		}
	}
}
