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
			Assert.Equal(10.0, System.Convert.ToDouble(Run("var a = time * 10; if (a > 20) { a = clamp(a, 0, 10); } else { a = 0; } return a;", 3)));
			Assert.Equal(0.0, System.Convert.ToDouble(Run("var a = time * 10; if (a > 20) { a = clamp(a, 0, 10); } else { a = 0; } return a;", 1)));

			var error = Assert.Throws<SyntaxException>(() => new TreeManager("var a = 1;\nreturn 1 2;").CreateTree());
			Assert.Equal(2, error.Token.Line);

			string wiggle = "seedRandom(5); return wiggle(time, 2, 10, 3);";
			double first = System.Convert.ToDouble(Run(wiggle, 0.7));
			Assert.Equal(first, System.Convert.ToDouble(Run(wiggle, 0.7)));
			Assert.InRange(first, 7, 13);
			Assert.NotEqual(first, System.Convert.ToDouble(Run(wiggle, 1.9)));
		}

		private static GeneratedAssembly Compile(string body)
		{
			string source = "using System; [assembly: NiVE2.Utils.TrackingMethodPermission] namespace NiVE2.T { public class E { public object Expression() { " + body + " } } }";
			string path = Path.Combine(AssemblyGenerator.GetAssemblyPath(), AssemblyGenerator.GenerateName() + ".dll");
			var result = AssemblyGenerator.Compile(source, path, new[] { Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "NiVE2.Utils.dll") }, true);
			Assert.False(AssemblyGenerator.ErrorCheck(result), AssemblyGenerator.GetError(result));
			return result;
		}

		[Fact]
		public void ExpressionsCompileAndReflectionIsRefused()
		{
			var plain = Compile("return Math.Sqrt(16.0);");
			object e = AssemblyGenerator.GetObject(plain, "NiVE2.T.E");
			Assert.Equal(4.0, e.GetType().GetMethod("Expression").Invoke(e, null));
			Assert.Equal(0, CheckRefuse(plain));
			Assert.Equal(1 + (int)RefuseCause.AppliedRefuseAttribute, CheckRefuse(Compile("return typeof(string).GetMethods().Length;")));
		}

		/// <summary>
		/// The check trusts the program's own assembly, so it runs as in the program: in an
		/// application whose entry assembly calls it. Returns 0 when accepted, else 1 + the cause.
		/// </summary>
		private static int CheckRefuse(GeneratedAssembly expression)
		{
			string dir = System.AppDomain.CurrentDomain.BaseDirectory;
			var param = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", Path.Combine(dir, "NiVE2.CodeDom.dll") }, Path.Combine(dir, "check.exe")) { GenerateExecutable = true };
			new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(param, "class P { static int Main(string[] a) { var r = NiVE2.CodeDom.Expression.ExpressionAssembly.CheckRefuse(new NiVE2.CodeDom.GeneratedAssembly(null, null, a[0]), \"NiVE2.T.E\", \"NiVE2.T\"); return r == null ? 0 : 1 + (int)r.Cause; } }");
			System.AppDomain domain = System.AppDomain.CreateDomain("check", null, new System.AppDomainSetup() { ApplicationBase = dir });
			try
			{
				return domain.ExecuteAssembly(param.OutputAssembly, new[] { expression.AssemblyPath });
			}
			finally
			{
				System.AppDomain.Unload(domain);
			}
		}
	}
}
