/*
 * Tests of the script engine and of compiled expressions. Property scripts go through TreeManager,
 * which takes the read-only `time`, builds a DelegateTree and runs it on an Executer, and the
 * checks cover results, the line of a syntax error, seeded randomness and string escapes. C#
 * expression bodies are compiled by AssemblyGenerator into assemblies that
 * ExpressionAssembly.CheckRefuse either passes (null) or refuses with a cause. The compile test
 * runs its static method by name through InProgram.Run.
 */
using System.IO;
using NiVE2.CodeDom;
using NiVE2.CodeDom.Expression;
using NiVE2.CodeDom.PropertyScript;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.CodeDom
{
	public class CodeDomTests
	{
		/// <summary>
		/// Run sets `time` on the manager before the tree is built, then initializes the executer
		/// and executes. It asserts that the script reached a return, so a script without one fails
		/// here instead of giving an empty result.
		/// </summary>
		private static object Run(string code, double time)
		{
			var manager = new TreeManager(code);
			manager.SetReadonly("time", time);
			DelegateTree tree = manager.CreateTree();
			var executer = new Executer(manager);
			executer.Initialize();
			tree.Execute(executer);
			Assert.True(executer.Returned);
			return executer.Result;
		}

		[Fact]
		public void PropertyScriptsEvaluate()
		{
			Assert.Equal(3.0, System.Convert.ToDouble(Run("return time * 2;", 1.5)));
			// With time 3, a is 30, which is above 20, so clamp(a, 0, 10) gives 10. With time 1 on
			// the next line, a is 10, so the else branch gives 0.
			Assert.Equal(10.0, System.Convert.ToDouble(Run("var a = time * 10; if (a > 20) { a = clamp(a, 0, 10); } else { a = 0; } return a;", 3)));
			Assert.Equal(0.0, System.Convert.ToDouble(Run("var a = time * 10; if (a > 20) { a = clamp(a, 0, 10); } else { a = 0; } return a;", 1)));

			// The error is on the second line of the script, and its token reports 2, so lines
			// count from 1.
			var error = Assert.Throws<SyntaxException>(() => new TreeManager("var a = 1;\nreturn 1 2;").CreateTree());
			Assert.Equal(2, error.Token.Line);

			// The same seed and time must give the same value, but another time must not. The
			// asserted range 7 to 13 is the third argument plus or minus the fourth.
			string wiggle = "seedRandom(5); return wiggle(time, 2, 10, 3);";
			double first = System.Convert.ToDouble(Run(wiggle, 0.7));
			Assert.Equal(first, System.Convert.ToDouble(Run(wiggle, 0.7)));
			Assert.InRange(first, 7, 13);
			Assert.NotEqual(first, System.Convert.ToDouble(Run(wiggle, 1.9)));

			// Escaped backslashes, step, one indexed component, a try block's own scope, a lone dot.
			Assert.Equal("a\\", Run("return \"a\\\\\";", 0));
			// In the script this is "a\\x": the escaped backslash is not combined with the x that
			// follows it.
			Assert.Equal("a\\x", Run("return \"a\\\\x\";", 0));
			Assert.Equal(1.0, System.Convert.ToDouble(Run("return step(1, 2);", 0)));
			// Index 1 of a three-element array is the returned Vertex's Y.
			Assert.Equal(5.0, ((NiVE2.Drawing.Vertex)Run("var v = [1, 2, 3]; v[1] = 5; return v;", 0)).Y);
			// The b declared inside the try is separate from the later var b. The failing
			// multiplication is caught, and 7 is returned.
			Assert.Equal(7.0, System.Convert.ToDouble(Run("try { var b = 2; b = [1, 2, 3] * \"x\"; } catch (e) { } var b = 7; return b;", 0)));
			Assert.Throws<SyntaxException>(() => new TreeManager("return 1 . 2;").CreateTree());
		}

		/// <summary>
		/// The body becomes the method Expression of class NiVE2.T.E in an assembly marked with
		/// TrackingMethodPermission. The assembly is written under a fresh generated name and
		/// references ReferenceData's assembly. The test fails with the compiler's error text if
		/// compilation reports errors.
		/// </summary>
		private static GeneratedAssembly Compile(string body)
		{
			string source = "using System; [assembly: NiVE2.Utils.TrackingMethodPermission] namespace NiVE2.T { public class E { public object Expression() { " + body + " } } }";
			string path = Path.Combine(AssemblyGenerator.GetAssemblyPath(), AssemblyGenerator.GenerateName() + ".dll");
			var result = AssemblyGenerator.Compile(source, path, new[] { typeof(ReferenceData).Assembly.Location }, true);
			Assert.False(AssemblyGenerator.ErrorCheck(result), AssemblyGenerator.GetError(result));
			return result;
		}

		/// <summary>
		/// The assembly check trusts the program's own assembly, so it runs as in the program.
		/// </summary>
		[Fact]
		public void ExpressionsCompileAndReflectionIsRefused()
		{
			InProgram.Run(GetType(), nameof(Expressions));
		}

		public static void Expressions()
		{
			var plain = Compile("return Math.Sqrt(16.0);");
			object e = AssemblyGenerator.GetObject(plain, "NiVE2.T.E");
			Assert.Equal(4.0, e.GetType().GetMethod("Expression").Invoke(e, null));
			// Plain arithmetic is not refused, while a reflection call is refused with the cause
			// AppliedRefuseAttribute.
			Assert.Null(ExpressionAssembly.CheckRefuse(plain, "NiVE2.T.E", "NiVE2.T"));

			var reflection = Compile("return typeof(string).GetMethods().Length;");
			Assert.Equal(RefuseCause.AppliedRefuseAttribute, ExpressionAssembly.CheckRefuse(reflection, "NiVE2.T.E", "NiVE2.T").Cause);

			// A method that calls itself is scanned once.
			var recursive = Compile("return F(3); } int F(int n) { return n > 0 ? F(n - 1) : n;");
			// The body closes Expression and opens a second method F that calls itself; the check
			// must still finish, and it returns null.
			Assert.Null(ExpressionAssembly.CheckRefuse(recursive, "NiVE2.T.E", "NiVE2.T"));
		}
	}
}
