/*
 * Round-trips project, UI and preset data through DataController's serialization and checks what
 * comes back. Project and Material build one fixed tree: a composition with one layer that holds
 * an effect, an input and a keyframed number property. Each test rebuilds this tree, so edits made
 * in one test don't reach another. The tests write to a temporary file, overwrite it across
 * versions and cases, and delete it at the end. They also check that damaged, newer or foreign
 * data loads as null and that a failed save leaves the earlier file in place.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NiVE2.Data;
using NiVE2.Data.Project;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using Xunit;
using UI = NiVE2.Data.UI;

namespace NiVE2.Tests.Data
{
	public class DataTests
	{
		private static MaterialData Material()
		{
			// The default of n is 3 and its single key at time 1 holds 7, so reading 7 from the
			// loaded key shows that keyframes came back, not defaults.
			return new MaterialData()
			{
				Expression = new ExpressionData(),
				DefaultProperty = new Dictionary<string, PropertyBase> { { "n", new NumberProperty("n", 3, 10, 0) } },
				KeyFrame = new Dictionary<string, KeyFrame[]> { { "n", new[] { new KeyFrame(1, new NumberProperty("n", 7, 10, 0), PropertyInterpolationType.Liner) } } },
				PropertyType = new Dictionary<string, string>(),
				Script = new Dictionary<string, PropertyScriptData>()
			};
		}

		private static ProjectData Project()
		{
			var effect = new EffectData() { EffectName = "blur", EffectPlugin = "p.Blur", Enable = true, Expression = new ExpressionData(),
				DefaultProperty = new Dictionary<string, PropertyBase>(), KeyFrame = new Dictionary<string, KeyFrame[]>(), Script = new Dictionary<string, PropertyScriptData>() };
			// Duration, FrameBlendMode and ParentSetTime get non-default values, so the version
			// checks below can tell saved fields from defaults.
			var layer = new LayerData() { LayerName = "layer", ItemCode = 4, Duration = 9, ParentSetTime = 2.5, FrameBlendMode = FrameBlendMode.FrameBlend,
				Input = new InputData() { FileName = "a.png", PluginName = "in" }, Switch = new LayerSwitch() { Enable3D = true },
				LayerMaterial = Material(), InputMaterial = Material(), Effect = new[] { effect } };
			var comp = new CompositionData() { CompositionName = "comp", ItemCode = 2, Setting = new CompositionSetting("comp", "r", new Size(64, 48), 30, 2, 180, 0, 4),
				RendererData = new RendererData() { RendererPlugin = "r", Setting = new RendererSetting("r") }, Layer = new[] { layer } };
			return new ProjectData() { ProjectCode = 77, Composition = new[] { comp }, Input = new[] { new InputData() { FileName = "a.png", PluginName = "in" } } };
		}

		[Fact]
		public void ProjectsSaveAndLoadInEveryVersion()
		{
			string path = Path.GetTempFileName();
			// Each version from 1 to the newest is written to the same file and read back, and
			// GetDataVersion must report the version it was saved in.
			for (int version = 1; version <= DataController.NewestProjectDataVersion; version++)
			{
				DataController.SaveData(Project(), path, version);
				Assert.Equal(version, DataController.GetDataVersion(path));
				ProjectData read = DataController.LoadData(path);
				LayerData layer = read.Composition[0].Layer[0];
				Assert.Equal("comp", read.Composition[0].CompositionName);
				Assert.Equal(new Size(64, 48), read.Composition[0].Setting.Size);
				Assert.Equal("layer", layer.LayerName);
				Assert.Equal("blur", layer.Effect[0].EffectName);
				Assert.Equal(7, ((NumberProperty)layer.LayerMaterial.KeyFrame["n"][0].Property).DoubleValue);
				Assert.True(layer.Switch.Enable3D);
				// Fields newer than the saved version come back as defaults: Duration is kept from
				// version 2 (else 0), FrameBlendMode from 3 (else None), and ParentSetTime from 4
				// (else -1).
				Assert.Equal(version > 1 ? 9 : 0, layer.Duration);
				Assert.Equal(version > 2 ? FrameBlendMode.FrameBlend : FrameBlendMode.None, layer.FrameBlendMode);
				Assert.Equal(version > 3 ? 2.5 : -1, layer.ParentSetTime);
			}
			File.Delete(path);
		}

		[Fact]
		public void DamagedOrNewerFilesLoadAsNothing()
		{
			string path = Path.GetTempFileName();
			// Three bytes are not a valid file: LoadData gives null instead of throwing, and
			// GetDataVersion gives -1.
			File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
			Assert.Null(DataController.LoadData(path));
			Assert.Equal(-1, DataController.GetDataVersion(path));

			// A box claiming a version one above the newest is refused, even though its payload is
			// empty.
			var box = new DataBox() { DataVersion = DataController.NewestProjectDataVersion + 1, SerializedData = new byte[0] };
			File.WriteAllBytes(path, DataController.SerializeObject(box));
			Assert.Null(DataController.LoadData(path));

			// A type that project and preset data don't hold is not made.
			ProjectData foreign = Project();
			// System.Version is serializable, so saving succeeds, but loading refuses the type and
			// yields null; the preset path behaves the same with a Version as Identity.
			foreign.Input[0].InnerData = new System.Version(1, 2);
			DataController.SaveData(foreign, path);
			Assert.Null(DataController.LoadData(path));
			DataController.SavePresetData(new PresetData() { Type = PresetDataType.Effect, Identity = new System.Version(1, 2) }, path);
			Assert.Null(DataController.LoadPresetData(path));
			File.Delete(path);
		}

		[Fact]
		public void SavingAProjectThatCannotBeSerializedKeepsTheFile()
		{
			string path = Path.GetTempFileName();
			DataController.SaveData(Project(), path);
			ProjectData broken = Project();
			// Stopwatch cannot be serialized, so SaveData throws; ThrowsAny also accepts derived
			// exception types, and the file must still hold the earlier save.
			broken.Input[0].InnerData = new System.Diagnostics.Stopwatch();
			Assert.ThrowsAny<System.Runtime.Serialization.SerializationException>(() => DataController.SaveData(broken, path));
			Assert.Equal("comp", DataController.LoadData(path).Composition[0].CompositionName);
			File.Delete(path);
		}

		[Fact]
		public void UIDataPresetsAndDeepCopiesRoundTrip()
		{
			var ui = new UI.UIData() { Composition = new[] { new UI.CompositionUIData() { CompositionCode = 2, TimelineScale = 1.5f } },
				Item = new UI.ItemUIData() { Items = new[] { new UI.ItemElementUIData() { ItemName = "a", ItemDirectory = "d" } },
					Directories = new[] { new UI.ItemDirectoryUIData() { Name = "d", Path = "d" } }, Removed = new UI.ItemElementUIData[0] } };
			// UI data is serialized at each UI version and read back in memory, without a file.
			for (int version = 1; version <= DataController.NewestUIDataVersion; version++)
			{
				var read = (UI.UIData)DataController.Deserialize(DataController.Serialize(ui, version));
				Assert.Equal(1.5f, read.Composition[0].TimelineScale);
				Assert.Equal("a", read.Item.Items[0].ItemName);
			}

			// DeepCopy is given the version to copy at, and the copy keeps the layer's effect.
			var layer = (LayerData)DataController.DeepCopy(Project().Composition[0].Layer[0], DataController.NewestProjectDataVersion);
			Assert.Equal("blur", layer.Effect[0].EffectName);

			string path = Path.GetTempFileName();
			// The box records 5 as its version, the same version its bytes were serialized with;
			// the preset is stored and loaded, and its payload is deserialized back into an
			// EffectData.
			var box = new DataBox() { DataVersion = 5, SerializedData = DataController.Serialize(Project().Composition[0].Layer[0].Effect[0], 5) };
			DataController.SavePresetData(new PresetData() { Type = PresetDataType.Effect, Data = box, Identity = "p.Blur" }, path);
			PresetData preset = DataController.LoadPresetData(path);
			Assert.Equal(PresetDataType.Effect, preset.Type);
			Assert.Equal("blur", ((EffectData)DataController.Deserialize(preset.Data.SerializedData)).EffectName);
			File.Delete(path);
		}
	}
}
