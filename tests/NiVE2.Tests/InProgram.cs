using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NiVE2.Tests
{
	/// <summary>
	/// Runs a test's static method as the program runs: in a process of its own whose program lies
	/// beside the parts, so Application.StartupPath (and with it Plugins/) and the entry assembly are
	/// those of the program. A failure inside fails the test with its message.
	/// </summary>
	internal static class InProgram
	{
		private static string host;

		public static void Run(Type type, string method, string argument = null)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			if (host == null)
			{
				var param = new CompilerParameters(new[] { "System.dll" }, Path.Combine(dir, "host.exe")) { GenerateExecutable = true };
				new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(param,
					"class P { static int Main(string[] a) { try { System.Reflection.Assembly.LoadFrom(a[0]).GetType(a[1]).GetMethod(a[2]).Invoke(null, null); return 0; }" +
					" catch (System.Reflection.TargetInvocationException e) { System.Console.Error.WriteLine(e.InnerException); return 1; } } }");
				host = param.OutputAssembly;
			}
			var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2} {3}", host, typeof(InProgram).Assembly.Location, type.FullName, method))
			{
				UseShellExecute = false,
				RedirectStandardError = true,
				WorkingDirectory = dir
			};
			start.EnvironmentVariables["NIVE2_TEST_ARGUMENT"] = argument ?? "";
			using (Process process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, error);
			}
		}

		public static string Argument
		{
			get { return Environment.GetEnvironmentVariable("NIVE2_TEST_ARGUMENT"); }
		}
	}
}
