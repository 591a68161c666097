/*
 * Runs the program's command line end to end through NiVE2.Program.Main. Projects are built
 * through Core and saved as .nvp2 files in a fresh temp folder. Main is then called with -save,
 * -export, -expression, -edit or -setting, and the tests check the exit code, the captured console
 * text, the reloaded data and pixels of the exported PNG frames. Each fact passes its static body
 * to InProgram.Run by type and name. Tests that open windows hook Application.Idle to act on the
 * forms the program shows and close them, so Main can return with no user.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Core.Shape;
using NiVE2.Data;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Tests.Core;
using Xunit;

namespace NiVE2.Tests.Program
{
	/// <summary>
	/// The program's commands, run through its Main on a project made through Core.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// Every call makes a new randomly named folder, so a search such as frame*.png finds only
		/// this test's files.
		/// </summary>
		internal static string Folder()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Saves a project with a composition "comp" holding a red solid "solid", with the enabled
		/// layer expression when one is given.
		/// </summary>
		private static string MakeProject(string dir, string expression = null)
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			// The red 16×16 solid is the only layer; its name, "solid", is what -edit looks for.
			ILayerProperty solid = comp.AddLayer(project.Input.AddInput(new ColorImageInput(Color.Red, new Size(16, 16)))[0], "solid");
			if (expression != null)
			{
				solid.LayerMaterialExpression.MainCode = expression;
				solid.EnableLayerExpression = true;
			}
			string file = Path.Combine(dir, "p.nvp2");
			// project.SaveData gets the folder the file lives in, and the result is written to
			// p.nvp2 there; this path is what Main is given to open.
			DataController.SaveData(project.SaveData(dir), file);
			return file;
		}

		/// <summary>
		/// Console.Out goes to a StringWriter for the run, so whatever Main prints, such as plugin
		/// lists or error names, can be checked.
		/// </summary>
		internal static int Main(out string output, params string[] args)
		{
			var writer = new StringWriter();
			Console.SetOut(writer);
			int code = NiVE2.Program.Main(args);
			output = writer.ToString();
			return code;
		}

		/// <summary>
		/// Runs edit on the first window the program opens, and closes each window it opens.
		/// </summary>
		private static void OnFirstWindow(Action<Form> edit)
		{
			// On each idle tick only the first open form is handled: it gets edit the first time,
			// then it is closed. Forms are therefore closed one per tick as they appear, and edit
			// runs once.
			bool edited = false;
			Application.Idle += (s, e) =>
			{
				foreach (Form window in Application.OpenForms)
				{
					if (!edited)
					{
						edited = true;
						edit(window);
					}
					window.Close();
					return;
				}
			};
		}

		[Fact]
		public void ListsThePlugins()
		{
			InProgram.Run(GetType(), nameof(List));
		}

		public static void List()
		{
			string output;
			// With no arguments Main prints the registered plugins by their full names in
			// parentheses and returns 0.
			Assert.Equal(0, Main(out output));
			Assert.Contains("(NiVE2.PresetPlugin.Effect.GaussianBlur)", output);
			Assert.Contains("(NiVE2.PresetPlugin.Renderer.StandardRenderer)", output);
			Assert.Contains("(NiVE2.PresetPlugin.Output.SequentialImageOutput)", output);
		}

		[Fact]
		public void OpensSavesAndExports()
		{
			InProgram.Run(GetType(), nameof(SaveAndExport));
		}

		public static void SaveAndExport()
		{
			string dir = Folder(), output;
			string saved = Path.Combine(dir, "saved.nvp2");
			// The first run opens the new project and writes saved.nvp2; the second opens that
			// copy, so the export also shows that saving kept the solid.
			Assert.Equal(0, Main(out output, MakeProject(dir), "-save", saved));
			Assert.Equal(0, Main(out output, saved, "-export", "comp", "SequentialImageOutput", Path.Combine(dir, "frame.png"), "0", "0.05"));
			string[] frames = Directory.GetFiles(dir, "frame*.png");
			Assert.Equal(2, frames.Length);
			using (var image = new Bitmap(frames[0]))
				Assert.Equal(Color.Red.ToArgb(), image.GetPixel(32, 24).ToArgb());
		}

		[Fact]
		public void ASavedExpressionRunsOnlyAfterTheExpressionSwitch()
		{
			InProgram.Run(GetType(), nameof(ExpressionSwitch));
		}

		/// <summary>
		/// The expression moves the solid from the middle to x = 8.
		/// </summary>
		public static void ExpressionSwitch()
		{
			string dir = Folder(), output;
			// The expression sets 位置 to (8, 24, 0), moving the solid left of the middle.
			string project = MakeProject(dir, "property.SetProperty(thisItem, new VertexProperty(\"位置\", new Vertex(8, 24, 0), double.MaxValue, double.MinValue));");
			Assert.Equal(0, Main(out output, project, "-export", "comp", "SequentialImageOutput", Path.Combine(dir, "off.png"), "0", "0"));
			// The same project is exported twice, and only the second run passes -expression.
			Assert.Equal(0, Main(out output, project, "-expression", "-export", "comp", "SequentialImageOutput", Path.Combine(dir, "on.png"), "0", "0"));
			using (var off = new Bitmap(Directory.GetFiles(dir, "off*.png")[0]))
			using (var on = new Bitmap(Directory.GetFiles(dir, "on*.png")[0]))
			{
				// Without the switch the solid stays at the middle, so x 4 is empty. With it, the
				// solid covers x 4 and leaves x 32 empty.
				Assert.Equal(Color.Red.ToArgb(), off.GetPixel(32, 24).ToArgb());
				Assert.Equal(0, off.GetPixel(4, 24).A);
				Assert.Equal(Color.Red.ToArgb(), on.GetPixel(4, 24).ToArgb());
				Assert.Equal(0, on.GetPixel(32, 24).A);
			}
		}

		[Fact]
		public void AWrongNameStopsWithCode1()
		{
			InProgram.Run(GetType(), nameof(WrongName));
		}

		public static void WrongName()
		{
			string dir = Folder(), output;
			string project = MakeProject(dir);
			// Each failure returns 1: an unknown composition for -export (its name is printed), an
			// unknown layer for -edit, and a missing project file.
			Assert.Equal(1, Main(out output, project, "-export", "nothing", "SequentialImageOutput", Path.Combine(dir, "f.png")));
			Assert.Contains("nothing", output);
			Assert.Equal(1, Main(out output, project, "-edit", "comp", "nothing"));
			Assert.Equal(1, Main(out output, Path.Combine(dir, "missing.nvp2")));
		}

		[Fact]
		public void TheEditWindowSetsAPropertyAndTheSettingWindowsOpen()
		{
			InProgram.Run(GetType(), nameof(EditAndSetting));
		}

		public static void EditAndSetting()
		{
			string dir = Folder(), output;
			string saved = Path.Combine(dir, "edited.nvp2");
			bool edited = false;
			var settings = new System.Collections.Generic.List<string>();
			// The PropertyWindow that -edit opens has its opacity set to 40 once, through the
			// panel at a fixed child position. Every other form's type name is recorded, and each
			// form is closed, one per idle tick.
			Application.Idle += (s, e) =>
			{
				foreach (Form form in Application.OpenForms)
				{
					var window = form as NiVE2.PropertyWindow;
					if (window != null && !edited)
					{
						edited = true;
						var panel = (NiVE2.PropertyWindow.PropertyPanel)window.Controls[0].Controls[1];
						panel.SetProperty(new NumberProperty("不透明度", 40, 100, 0), false);
					}
					else if (window == null)
						settings.Add(form.GetType().Name);
					form.Close();
					return;
				}
			};
			// The arguments run in order: the edit window, then the setting windows, then an AVI
			// export and finally the save.
			Assert.Equal(0, Main(out output, MakeProject(dir), "-edit", "comp", "solid", "-setting", "-export", "comp", "VfwOutput", Path.Combine(dir, "f.avi"), "0", "0", "-save", saved));
			Assert.True(edited);
			// The recorded names show the renderer's setting window came before the output's.
			Assert.Equal(new[] { "StandardRendererSettingWindow", "AviSettingWindow" }, settings);
			var layer = DataController.LoadData(saved).Composition[0].Layer[0];
			// makeKeyFrame was false, so the 40 lands in the layer's default property, not in a
			// key frame.
			Assert.Equal(40, ((NumberProperty)layer.LayerMaterial.DefaultProperty["不透明度"]).DoubleValue);
		}

		[Fact]
		public void TheEditWindowAddsTheChosenKindToAListAndShowsItsRows()
		{
			InProgram.Run(GetType(), nameof(EditShape));
		}

		/// <summary>
		/// A shape layer holding a square path gets a fill through its list row; the fill's colour
		/// row is set, and the exported frame shows the square in that colour.
		/// </summary>
		public static void EditShape()
		{
			string dir = Folder(), output;
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			// The path starts at (4, 4) and runs through (20, 4), (20, 20) and (4, 20), a 16-pixel
			// square.
			IPropertyManager[] path = CoreTests.AddSet(comp.AddShape().GetInputMaterialManager()[0], typeof(ShapePointPropertySet));
			CoreTests.Manager(path, "開始点").DefaultProperty = new VertexProperty("開始点", new PointF(4, 4), double.MaxValue, double.MinValue);
			foreach (PointF p in new[] { new PointF(20, 4), new PointF(20, 20), new PointF(4, 20) })
				CoreTests.Manager(CoreTests.AddSet(CoreTests.Manager(path, "ポイント"), typeof(LinearPointPropertySet)), "点").DefaultProperty = new VertexProperty("点", p, double.MaxValue, double.MinValue);
			string file = Path.Combine(dir, "shape.nvp2");
			DataController.SaveData(project.SaveData(dir), file);
			OnFirstWindow(window =>
			{
				Control panel = window.Controls[0].Controls[0];
				var list = panel.Controls.OfType<AddablePropertyEditControl>().Single();
				// The list row's combo box chooses 塗り, and its 追加 button adds that kind.
				list.Controls.OfType<ComboBox>().Single().SelectedItem = "塗り";
				list.Controls.OfType<Button>().Single(b => b.Text == "追加").PerformClick();
				// The new set's rows sit in the control right after the list; in its panel, the
				// control at index 1 must be the 色 row.
				var fill = (NiVE2.PropertyWindow.PropertyPanel)panel.Controls[panel.Controls.GetChildIndex(list) + 1].Controls[1];
				Assert.Equal("色", ((ColorPropertyEditControl)fill.Controls[1]).PropertyName);
				fill.SetProperty(new ColorProperty("色", Color.Blue), false);
			});
			Assert.Equal(0, Main(out output, file, "-edit", "comp", "シェイプ", "-export", "comp", "SequentialImageOutput", Path.Combine(dir, "frame.png"), "0", "0"));
			using (var image = new Bitmap(Directory.GetFiles(dir, "frame*.png").Single()))
				Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(12, 12).ToArgb());
		}

		[Fact]
		public void TheEditWindowAddsAColorRemapEntryAndSetsTheColourOfItsStop()
		{
			InProgram.Run(GetType(), nameof(EditColorRemap));
		}

		/// <summary>
		/// A grey solid with ColorRemap gets an entry through the 出力 row; the entry's white stop
		/// is made red in its row, so the grey maps toward red.
		/// </summary>
		public static void EditColorRemap()
		{
			string dir = Folder(), output;
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			// A grey 16×16 solid with the ColorRemap effect; the effect's rows are in the window's
			// third panel.
			comp.AddLayer(project.Input.AddInput(new ColorImageInput(Color.Gray, new Size(16, 16)))[0], "solid").AddEffect(Project.EffectPlugin["NiVE2.PresetPlugin.Effect.ColorRemap"]);
			string file = Path.Combine(dir, "remap.nvp2");
			DataController.SaveData(project.SaveData(dir), file);
			OnFirstWindow(window =>
			{
				Control panel = window.Controls[0].Controls[2];
				var list = panel.Controls.OfType<AddablePropertyEditControl>().Single();
				list.Controls.OfType<Button>().Single(b => b.Text == "追加").PerformClick();
				// After 追加 the new entry follows the list. Its controls are reached by position:
				// index 1 is the stop list and index 2 holds the white stop's colour row.
				Control entry = panel.Controls[panel.Controls.GetChildIndex(list) + 1].Controls[0];
				var stops = (AddablePropertyEditControl)entry.Controls[1];
				Assert.Equal("出力色", stops.Controls.OfType<ComboBox>().Single().Items[0]);
				var white = (IPropertyControlContainer)entry.Controls[2].Controls[1].Controls[1];
				white.SetProperty(new ColorProperty("", Color.Red), false);
			});
			Assert.Equal(0, Main(out output, file, "-edit", "comp", "solid", "-export", "comp", "SequentialImageOutput", Path.Combine(dir, "frame.png"), "0", "0"));
			using (var image = new Bitmap(Directory.GetFiles(dir, "frame*.png").Single()))
			{
				Color c = image.GetPixel(32, 24);
				// The grey maps toward the red stop, so red is high and green and blue stay low.
				Assert.True(c.R > 100 && c.G < 30 && c.B < 30, c.ToString());
			}
		}
	}
}
