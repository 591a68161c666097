using System;
using System.Drawing;
using System.IO;
using NiVE2.Data;
using NiVE2.Data.Project;
using NiVE2.Data.UI;
using Xunit;

namespace NiVE2.Tests.Program
{
	/// <summary>
	/// Automation scripts run by the program's -run, through its Main.
	/// </summary>
	public class AutomationTests
	{
		[Fact]
		public void TheExampleScriptBuildsAProjectThatIsSavedAndExported()
		{
			InProgram.Run(GetType(), nameof(BuildSaveExport));
		}

		/// <summary>
		/// examples/demo.cs, then -save and -export: the text over a solid with FillColor (yellow),
		/// its opacity keyed 0 at 0 s and 100 at 1 s, divided at 1.5 s.
		/// </summary>
		public static void BuildSaveExport()
		{
			string dir = ProgramTests.Folder(), output;
			string saved = Path.Combine(dir, "demo.nvp2");
			Assert.Equal(0, ProgramTests.Main(out output, "-run", Path.Combine("examples", "demo.cs"), "-save", saved,
				"-export", "demo", "SequentialImageOutput", Path.Combine(dir, "frame.png"), "0", "2"));

			// Opened and saved again, the project keeps its item tree.
			string again = Path.Combine(dir, "again.nvp2");
			Assert.Equal(0, ProgramTests.Main(out output, saved, "-save", again));
			ProjectData data = DataController.LoadData(again);
			LayerData[] layers = data.Composition[0].Layer;
			Assert.Equal("demo", data.Composition[0].Setting.Name);
			Assert.Equal(3, layers.Length);
			LayerData first = Array.Find(layers, x => x.LayerName == "solid" && x.OutPoint == 1.5);
			LayerData second = Array.Find(layers, x => x.LayerName == "solid" && x.InPoint == 1.5);
			Assert.Equal(0, first.InPoint);
			Assert.Equal(3, second.OutPoint);
			foreach (LayerData solid in new[] { first, second })
			{
				Assert.Equal("NiVE2.PresetPlugin.Effect.FillColor", solid.Effect[0].EffectPlugin);
				Assert.Equal(2, solid.LayerMaterial.KeyFrame["不透明度"].Length);
			}
			var ui = (UIData)DataController.Deserialize(data.UIData.SerializedData);
			Assert.Contains(ui.Item.Items, x => x.ItemDirectory == "solids" && x.ChildCode == first.InputChildCode);
			Assert.Contains(ui.Item.Directories, x => x.Path == "solids");

			// Faded out at 0 s, yellow at 1 s under the white text, and the second part at 2 s.
			Func<string, Bitmap> frame = n => new Bitmap(Path.Combine(dir, "frame" + n + ".png"));
			using (Bitmap f0 = frame("00"), f1 = frame("10"), f2 = frame("20"))
			{
				Assert.Equal(0, f0.GetPixel(150, 110).A);
				Assert.Equal(Color.Yellow.ToArgb(), f1.GetPixel(150, 110).ToArgb());
				Assert.Equal(Color.Yellow.ToArgb(), f2.GetPixel(150, 110).ToArgb());
				int white = 0;
				for (int y = 0; y < 60; y++)
					for (int x = 0; x < 160; x++)
						if (f1.GetPixel(x, y).ToArgb() == Color.White.ToArgb())
							white++;
				Assert.True(white > 500, "text pixels: " + white);
			}
		}

		[Fact]
		public void AScriptGoesOnPastARefusedFileAndARefusedParent()
		{
			InProgram.Run(GetType(), nameof(RefusedFileAndParent));
		}

		/// <summary>
		/// Of a missing and a good image the good one is loaded; x takes y as its parent, then y
		/// may not take x, nor x itself.
		/// </summary>
		public static void RefusedFileAndParent()
		{
			string dir = ProgramTests.Folder(), output;
			string image = Path.Combine(dir, "red.png"), script = Path.Combine(dir, "s.cs"), saved = Path.Combine(dir, "s.nvp2");
			using (var red = new Bitmap(4, 4))
				red.Save(image);
			File.WriteAllText(script, "using System.Drawing; using NiVE2.CodeDom.Automation; using NiVE2.Plugin.Interface; using NiVE2.Utils;" +
				" public class S : IAutomation { public void Execute(IAutomationManager m) {" +
				" m.NewComposition(\"\", new CompositionSetting(\"c\", \"NiVE2.PresetPlugin.Renderer.StandardRenderer\", new Size(32, 24), 10, 1, 180, 0, 4));" +
				" InputChild[] items = m.LoadFile(\"\", m.GetInputPlugin(\"NiVE2.PresetPlugin.Input.StandardMediaInput\"), new[] { \"missing.png\", @\"" + image + "\" });" +
				" ILayer x = m.AddLayer(m.GetComposition()[0], items[0], \"x\"), y = m.AddLayer(m.GetComposition()[0], items[0], \"y\");" +
				" m.ChangeParent(x, y, 0); m.ChangeParent(y, x, 0); m.ChangeParent(x, x); } }");
			Assert.Equal(0, ProgramTests.Main(out output, "-run", script, "-save", saved));
			LayerData[] layers = DataController.LoadData(saved).Composition[0].Layer;
			LayerData lx = Array.Find(layers, l => l.LayerName == "x"), ly = Array.Find(layers, l => l.LayerName == "y");
			Assert.Equal(ly.ItemCode, lx.ParentItem);
			Assert.NotEqual(lx.ItemCode, ly.ParentItem);
		}

		[Fact]
		public void AScriptThatDoesNotCompileIsReportedWithCode1()
		{
			InProgram.Run(GetType(), nameof(CompileError));
		}

		public static void CompileError()
		{
			string script = Path.Combine(ProgramTests.Folder(), "wrong.cs"), output;
			File.WriteAllText(script, "public class Wrong : NiVE2.CodeDom.Automation.IAutomation { public void Execute(NiVE2.CodeDom.Automation.IAutomationManager m) { m.NoSuchMember(); } }");
			Assert.Equal(1, ProgramTests.Main(out output, "-run", script, "-save", Path.Combine(Path.GetDirectoryName(script), "p.nvp2")));
			Assert.Contains("NoSuchMember", output);
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(script), "p.nvp2")));
		}
	}
}
