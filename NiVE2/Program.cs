using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NiVE2.CodeDom;
using NiVE2.CodeDom.Automation;
using NiVE2.Core;
using NiVE2.Data;
using NiVE2.Data.Project;
using NiVE2.Data.UI;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2
{
	/// <summary>
	/// The program's start: loads the plug-ins, opens or makes a project and runs the commands of its
	/// command line in order.
	///   NiVE2.exe                      lists the plug-ins
	///   NiVE2.exe [PROJECT] COMMAND... -run SCRIPT.cs, -edit COMPOSITION LAYER [TIME], -setting,
	///                                  -expression, -export COMPOSITION OUTPUT FILE [START END], -save FILE
	/// The project's item tree (its UI data) is read on open and saved with it.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// A name that does not stand for anything: the program stops with exit code 1.
		/// </summary>
		private class NotFoundException : Exception
		{
			public NotFoundException(string message)
				: base(message)
			{ }
		}

		[STAThread]
		public static int Main(string[] args)
		{
			// Saved projects name plug-in types, whose assemblies were loaded from Plugins/.
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) => Project.FindAssembly(new AssemblyName(e.Name));
			Project.Initialize();
			// Expressions compiled by an earlier run are cleared before anything is compiled.
			AssemblyGenerator.DirectoryClear(Directory.CreateDirectory(AssemblyGenerator.GetAssemblyPath()).FullName);

			if (args.Length == 0)
			{
				ListPlugins();
				return 0;
			}

			Project project = new Project();
			UIData ui = new UIData() { Composition = new CompositionUIData[0], Item = new ItemUIData() { Items = new ItemElementUIData[0], Removed = new ItemElementUIData[0], Directories = new ItemDirectoryUIData[0] } };
			project.RequestFindFile += (s, e) => Console.WriteLine("Not found: " + e.FileName);
			try
			{
				int i = 0;
				if (!args[0].StartsWith("-"))
				{
					ProjectData data = DataController.LoadData(args[0]);
					if (data == null)
						throw new NotFoundException("Project not read: " + args[0]);
					project.LoadData(data, Path.GetDirectoryName(Path.GetFullPath(args[0])));
					if (data.UIData != null)
						ui = (UIData)DataController.Deserialize(data.UIData.SerializedData);
					i = 1;
				}
				bool setting = false;
				for (; i < args.Length; i++)
				{
					switch (args[i])
					{
						case "-run":
							if (!Run(project, ui, args[++i]))
								return 1;
							break;
						case "-edit":
							{
								ICompositionProperty comp = FindComposition(project, args[++i]);
								ILayerProperty layer = Array.Find(comp.GetLayerProperty(), x => x.ItemName == args[i + 1]);
								if (layer == null)
									throw new NotFoundException("Layer not found: " + args[i + 1]);
								i++;
								double time = 0;
								if (i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out time))
									i++;
								Application.Run(new PropertyWindow(layer, time));
							}
							break;
						case "-setting":
							setting = true;
							break;
						case "-expression":
							Project.EnableExpression = true;
							break;
						case "-export":
							{
								ICompositionProperty comp = FindComposition(project, args[++i]);
								string output = args[++i];
								Type type = Array.Find(Project.OutputPlugin.GetValueArray(), x => x.FullName == output || x.Name == output);
								if (type == null)
									throw new NotFoundException("Output not found: " + output);
								string file = args[++i];
								double start = 0, end = comp.Setting.Length - 1 / comp.Setting.FrameRate;
								if (i + 2 < args.Length && !args[i + 1].StartsWith("-"))
								{
									start = double.Parse(args[++i], CultureInfo.InvariantCulture);
									end = double.Parse(args[++i], CultureInfo.InvariantCulture);
								}
								if (!Export(comp, type, file, start, end, setting))
									return 2;
							}
							break;
						case "-save":
							{
								string file = Path.GetFullPath(args[++i]);
								ProjectData data = project.SaveData(Path.GetDirectoryName(file));
								data.UIData = new DataBox() { DataVersion = DataController.NewestUIDataVersion, SerializedData = DataController.Serialize(ui, DataController.NewestUIDataVersion) };
								DataController.SaveData(data, file);
							}
							break;
						default:
							throw new NotFoundException("Unknown command: " + args[i]);
					}
				}
			}
			catch (NotFoundException e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
			finally
			{
				project.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// Compiles the C# file against the program's own assemblies and calls Execute of its
		/// IAutomation class with a manager over the project; false, with the compiler's errors
		/// printed, when it does not compile.
		/// </summary>
		private static bool Run(Project project, UIData ui, string file)
		{
			if (!File.Exists(file))
				throw new NotFoundException("Script not found: " + file);
			List<string> reference = new List<string>() { "System.dll", "System.Drawing.dll" };
			reference.AddRange(Directory.GetFiles(Application.StartupPath, "NiVE2.*.dll"));
			GeneratedAssembly asm = AssemblyGenerator.Compile(File.ReadAllText(file), Path.Combine(AssemblyGenerator.GetAssemblyPath(), "NiVE2." + AssemblyGenerator.GenerateName() + ".dll"), reference.ToArray(), false);
			if (AssemblyGenerator.ErrorCheck(asm))
			{
				Console.WriteLine(file + ":");
				Console.WriteLine(AssemblyGenerator.GetError(asm));
				return false;
			}
			Type type = Array.Find(Assembly.LoadFile(asm.AssemblyPath).GetTypes(), x => typeof(IAutomation).IsAssignableFrom(x));
			if (type == null)
				throw new NotFoundException("No IAutomation class: " + file);
			((IAutomation)AssemblyGenerator.GetObject(asm, type.FullName)).Execute(new AutomationManager(project, ui));
			return true;
		}

		private static void ListPlugins()
		{
			Console.WriteLine("Effects:");
			foreach (string category in Distinct(Array.ConvertAll(Project.EffectInfo.GetValueArray(), x => x.Category)))
			{
				Console.WriteLine("  " + category);
				foreach (string key in Project.EffectInfo.GetKeyArray())
					if (Project.EffectInfo[key].Category == category)
						Console.WriteLine("    " + Project.EffectInfo[key].PluginName + " (" + key + ")");
			}
			Console.WriteLine("Inputs:");
			foreach (string key in Project.InputInfo.GetKeyArray())
				Console.WriteLine("  " + Project.InputInfo[key].PluginName + " (" + key + ")");
			Console.WriteLine("Outputs:");
			foreach (string key in Project.OutputInfo.GetKeyArray())
				Console.WriteLine("  " + Project.OutputInfo[key].PluginName + " (" + key + ")");
			Console.WriteLine("Renderers:");
			foreach (string key in Project.RendererInfo.GetKeyArray())
				Console.WriteLine("  " + Project.RendererInfo[key].PluginName + " (" + key + ")");
		}

		private static string[] Distinct(string[] values)
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			foreach (string v in values)
				if (!list.Contains(v))
					list.Add(v);
			return list.ToArray();
		}

		private static ICompositionProperty FindComposition(Project project, string name)
		{
			ICompositionProperty comp = Array.Find(project.GetComposition(), x => x.ItemName == name);
			if (comp == null)
				throw new NotFoundException("Composition not found: " + name);
			return comp;
		}

		/// <summary>
		/// Renders comp from start to end seconds through the output plug-in at full resolution,
		/// printing the progress; false when the render failed or was aborted.
		/// </summary>
		private static bool Export(ICompositionProperty comp, Type type, string file, double start, double end, bool setting)
		{
			OutputBase output = (OutputBase)Activator.CreateInstance(type);
			output.Initialize((IComposition)comp);
			if (setting)
			{
				comp.ShowRendererSettingWindow();
				if (output.HaveSettingWindow)
					output.Setting(IntPtr.Zero);
			}
			output.FileName = Path.GetFullPath(file);
			output.StartTime = start;
			output.EndTime = end;
			bool completed = false;
			output.RenderingProgress += (s, e) => Console.WriteLine("Rendering {0:0.000} s", e.Time);
			output.RenderingComplete += (s, e) =>
			{
				completed = !e.Abort && !e.Error;
				Console.WriteLine(completed ? "Done: " + output.FileName : e.Error ? "Failed" : "Aborted");
			};
			comp.State = CompositionState.Rendering;
			try
			{
				output.StartRendering();
			}
			finally
			{
				comp.State = CompositionState.Preview;
				output.Dispose();
			}
			return completed;
		}
	}
}
