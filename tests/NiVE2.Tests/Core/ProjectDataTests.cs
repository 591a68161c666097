using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Data;
using NiVE2.Data.Project;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using Xunit;
using static NiVE2.Tests.Core.CoreTests;

namespace NiVE2.Tests.Core
{
	/// <summary>
	/// Saving and loading projects, relinking their files, and the layer and effect clipboard.
	/// </summary>
	public class ProjectDataTests
	{
		private const string InverseColor = "NiVE2.PresetPlugin.Effect.InverseColor";

		/// <summary>
		/// An empty folder for the project's files, and the program's hook for plug-in types on load.
		/// </summary>
		private static string Folder()
		{
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) => Project.FindAssembly(new AssemblyName(e.Name));
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "project") + Path.DirectorySeparatorChar;
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			return dir;
		}

		private static Project Reload(Project project, string dir, int version)
		{
			string file = Path.Combine(dir, "p.nvp2");
			DataController.SaveData(project.SaveData(dir), file, version);
			var loaded = new Project();
			loaded.LoadData(DataController.LoadData(file), dir);
			return loaded;
		}

		/// <summary>
		/// A solid moved by keyframes under an effect comes back the same from every data version.
		/// </summary>
		[Fact]
		public void ReloadedProjectRendersTheSameFrame()
		{
			InProgram.Run(GetType(), nameof(SaveAndLoad));
		}

		public static void SaveAndLoad()
		{
			string dir = Folder();
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			ILayerProperty layer = Solid(project, comp, Color.Red);
			IPropertyManager position = Manager(layer.GetLayerMaterialManager(), "位置");
			position.Add(new KeyFrame(0, new VertexProperty("位置", new Vertex(0, 24, 0), double.MaxValue, double.MinValue), PropertyInterpolationType.Liner));
			position.Add(new KeyFrame(1, new VertexProperty("位置", new Vertex(32, 24, 0), double.MaxValue, double.MinValue), PropertyInterpolationType.Liner));
			layer.AddEffect(Project.EffectPlugin[InverseColor]);
			byte[] frame = comp.RenderingImage(0.5).GetData();

			for (int version = 1; version <= DataController.NewestProjectDataVersion; version++)
			{
				Assert.Equal(frame, Reload(project, dir, version).GetComposition()[0].RenderingImage(0.5).GetData());
			}
		}

		/// <summary>
		/// A moved image is asked for by its name and found where the handler says; a deleted one
		/// stands as an UnknownFileInput.
		/// </summary>
		[Fact]
		public void MissingFileIsSearchedOrStandsAsUnknown()
		{
			InProgram.Run(GetType(), nameof(MissingFile));
		}

		public static void MissingFile()
		{
			string dir = Folder();
			string file = Path.Combine(dir, "blue.png");
			using (var bitmap = new Bitmap(16, 16))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
					g.Clear(Color.Blue);
				bitmap.Save(file);
			}
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			comp.AddLayer(project.Input.AddInput(file, Project.InputPlugin["NiVE2.PresetPlugin.Input.StandardMediaInput"])[0], "blue");
			string data = Path.Combine(dir, "p.nvp2");
			DataController.SaveData(project.SaveData(dir), data);

			string moved = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "moved")).FullName, "renamed.png");
			File.Move(file, moved);
			string asked = null;
			var relinked = new Project();
			relinked.RequestFindFile += (s, e) => { asked = e.FileName; e.FindFile = moved; };
			relinked.LoadData(DataController.LoadData(data), dir);
			Assert.Equal("blue.png", asked);
			Assert.Equal(Color.Blue.ToArgb(), Pixel(relinked.GetComposition()[0].RenderingImage(0), 32, 24).ToArgb());

			File.Delete(moved);
			var lost = new Project();
			lost.RequestFindFile += (s, e) => e.FindFile = null;
			lost.LoadData(DataController.LoadData(data), dir);
			var unknown = Assert.IsType<UnknownFileInput>(lost.GetComposition()[0].GetLayerProperty()[0].Input);
			// The placeholder's sound is silence of the asked number of samples.
			Assert.Equal(480 * NiVE2.Utils.ReferenceData.WaveFormat.nBlockAlign, unknown.GetAudio(0, 480, (IComposition)lost.GetComposition()[0]).Length);
		}

		/// <summary>
		/// A cut layer leaves its composition and is pasted, as it was, into another.
		/// </summary>
		[Fact]
		public void LayerIsCutAndPasted()
		{
			InProgram.Run(GetType(), nameof(LayerClipboard));
		}

		public static void LayerClipboard()
		{
			var project = new Project();
			ICompositionProperty first = NewComposition(project);
			ILayerProperty layer = Solid(project, first, Color.Red);
			Manager(layer.GetLayerMaterialManager(), "位置").DefaultProperty = new VertexProperty("位置", new Vertex(8, 8, 0), double.MaxValue, double.MinValue);
			ICompositionProperty second = NewComposition(project);
			LayerData[] data = first.CutLayer(new[] { layer });
			Assert.Equal(0, first.Count);
			second.PasteLayer(second.CopyLayer(second.PasteLayer(data)));
			Assert.Equal(2, second.Count);
			Assert.Equal(Color.Red.ToArgb(), Pixel(second.RenderingImage(0), 4, 4).ToArgb());
		}

		/// <summary>
		/// An inverting effect cut from a layer leaves it red; pasted back twice it inverts twice.
		/// </summary>
		[Fact]
		public void EffectIsCutAndPasted()
		{
			InProgram.Run(GetType(), nameof(EffectClipboard));
		}

		public static void EffectClipboard()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			ILayerProperty layer = Solid(project, comp, Color.Red);
			IEffectProperty effect = layer.AddEffect(Project.EffectPlugin[InverseColor]);
			EffectData[] data = layer.CutEffect(new[] { effect });
			Assert.Equal(Color.Red.ToArgb(), Pixel(comp.RenderingImage(0), 32, 24).ToArgb());
			layer.PasteEffect(data);
			Assert.Equal(Color.Cyan.ToArgb(), Pixel(comp.RenderingImage(0), 32, 24).ToArgb());
			layer.PasteEffect(layer.CopyEffect(layer.GetEffectProperty()));
			Assert.Equal(Color.Red.ToArgb(), Pixel(comp.RenderingImage(0), 32, 24).ToArgb());

			// Cutting two of three effects of a moving layer renumbers the one left.
			ILayerProperty nested = NiVE2.Tests.Effects.EffectsB.Nested(project, comp, c => { });
			IEffectProperty[] three = { nested.AddEffect(Project.EffectPlugin[InverseColor]), nested.AddEffect(Project.EffectPlugin[InverseColor]), nested.AddEffect(Project.EffectPlugin[InverseColor]) };
			nested.CutEffect(new[] { three[0], three[1] });
			Assert.Equal(0, three[2].Turn);
		}
	}
}
