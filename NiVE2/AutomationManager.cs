/*
 * Edits the project by casting each plug-in interface it is handed back to Core's property
 * interface (L, E and C) and setting members on that, so it works only on objects Core made. Every
 * array overload runs its single overload on each element in order. Properties are reached by name
 * through Managers and Manager, which look at the input's managers before the layer's own. Set
 * chooses between a keyframe and the default. Adding items first registers them in project.Input
 * and then records them in ui through AddItems, so the constructor should get a project and its
 * own item tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NiVE2.CodeDom.Automation;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Data.Project;
using NiVE2.Data.UI;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;

namespace NiVE2
{
	/// <summary>
	/// What an automation script edits the open project through. Layers, effects and compositions
	/// are Core's objects, seen by the script through the plug-in interfaces. Property and keyframe
	/// times are the layer's own time, as the keyframes'; a layer's properties are those of its
	/// input and its own. New items are entered in the program's item tree under their item
	/// directory, a path of folder names split by '/'.
	/// </summary>
	public class AutomationManager : IAutomationManager
	{
		/// <summary>
		/// Source of compositions, inputs and the input list that new items are registered in.
		/// </summary>
		private Project project;

		/// <summary>
		/// AddItems replaces the Items and Directories arrays of this object rather than editing
		/// them, so whoever holds the same UIData sees the new arrays.
		/// </summary>
		private UIData ui;

		public AutomationManager(Project project, UIData ui)
		{
			this.project = project;
			this.ui = ui;
		}

		/// <summary>
		/// Array.ForEach works in array order. If the action throws on one element, the later ones
		/// are left unchanged while the earlier ones stay changed. A null array throws
		/// ArgumentNullException.
		/// </summary>
		private static void Each<T>(T[] items, Action<T> action)
		{
			Array.ForEach(items, action);
		}

		/// <summary>
		/// A plain cast: a layer that does not implement ILayerProperty throws
		/// InvalidCastException. E and C below follow the same rule for effects and compositions.
		/// </summary>
		private static ILayerProperty L(ILayer layer)
		{
			return (ILayerProperty)layer;
		}

		private static IEffectProperty E(IEffect effect)
		{
			return (IEffectProperty)effect;
		}

		private static ICompositionProperty C(IComposition composition)
		{
			return (ICompositionProperty)composition;
		}

		/// <summary>
		/// Input managers come first, then the layer's own, so a name found in both resolves to the
		/// input's manager through Array.Find.
		/// </summary>
		private static IPropertyManager[] Managers(ILayer layer)
		{
			List<IPropertyManager> list = new List<IPropertyManager>(L(layer).GetInputMaterialManager());
			list.AddRange(L(layer).GetLayerMaterialManager());
			return list.ToArray();
		}

		/// <summary>
		/// An unknown name gives null. The public callers use the result at once and then throw
		/// NullReferenceException.
		/// </summary>
		private static IPropertyManager Manager(ILayer layer, string propertyName)
		{
			return Array.Find(Managers(layer), x => x.PropertyName == propertyName);
		}

		private static IPropertyManager Manager(IEffect effect, string propertyName)
		{
			return Array.Find(E(effect).GetPropertyManager(), x => x.PropertyName == propertyName);
		}

		/// <summary>
		/// A keyframe at time when the property's make-keyframe switch is on, else its default.
		/// </summary>
		private static void Set(IPropertyManager manager, PropertyBase property, double time)
		{
			// With the switch on, a Liner keyframe is added at time. With it off, time is ignored
			// and the default is replaced.
			if (manager.MakeKeyFrame)
				manager.Add(new KeyFrame(time, property, PropertyInterpolationType.Liner));
			else
				manager.DefaultProperty = property;
		}

		/// <summary>
		/// ContainsKey is checked before the indexer so that an unknown name yields null instead of
		/// KeyNotFoundException.
		/// </summary>
		private static Type Plugin(ReadOnlyDictionary<string, Type> plugins, string pluginName)
		{
			return plugins.ContainsKey(pluginName) ? plugins[pluginName] : null;
		}

		/// <summary>
		/// Enters the items in the item tree under itemDirectory, and the directory when it is new.
		/// </summary>
		private InputChild[] AddItems(string itemDirectory, InputChild[] items)
		{
			// Turn is list.Count before each Add, so new items continue the numbering: with 3
			// existing items, two new ones get Turn 3 and 4.
			List<ItemElementUIData> list = new List<ItemElementUIData>(this.ui.Item.Items);
			foreach (InputChild c in items)
				list.Add(new ItemElementUIData() { ItemName = c.MediaName, ChildCode = c.ChildCode, ItemDirectory = itemDirectory, Turn = list.Count, Filename = c.Parent.FileName, HaveVideo = c.HaveVideo, HaveAudio = c.HaveAudio, IsImage = c.IsImage, InputPlugin = c.Parent.GetType().FullName });
			this.ui.Item.Items = list.ToArray();
			// The empty directory is the root and gets no entry, and a path already present is not
			// entered twice. Only this path itself is added; its parents, such as "A/B" for
			// "A/B/C", are not.
			if (itemDirectory != "" && !Array.Exists(this.ui.Item.Directories, x => x.Path == itemDirectory))
			{
				List<ItemDirectoryUIData> dirs = new List<ItemDirectoryUIData>(this.ui.Item.Directories);
				// Name is the text after the last '/': "A/B/C" gives "C". With no slash
				// LastIndexOf returns -1, so the whole path is the name.
				dirs.Add(new ItemDirectoryUIData() { Name = itemDirectory.Substring(itemDirectory.LastIndexOf('/') + 1), Path = itemDirectory, Turn = dirs.Count });
				this.ui.Item.Directories = dirs.ToArray();
			}
			// The same array comes back, so callers can return the registered children directly.
			return items;
		}

		#region プロパティの変更
		public void ChangeEnableVideo(ILayer layer, bool enable) { L(layer).EnableVideo = enable; }
		public void ChangeEnableVideo(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableVideo(x, enable)); }

		public void ChangeEnableAudio(ILayer layer, bool enable) { L(layer).EnableAudio = enable; }
		public void ChangeEnableAudio(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableAudio(x, enable)); }

		public void ChangeEnableShy(ILayer layer, bool enable) { L(layer).Shy = enable; }
		public void ChangeEnableShy(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableShy(x, enable)); }

		public void ChangeEnableHighRenderingQuality(ILayer layer, bool enable) { L(layer).EnableHighRenderingQuality = enable; }
		public void ChangeEnableHighRenderingQuality(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableHighRenderingQuality(x, enable)); }

		public void ChangeEnableEffect(ILayer layer, bool enable) { L(layer).EnableEffect = enable; }
		public void ChangeEnableEffect(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableEffect(x, enable)); }

		public void ChangeEnableMotionBlur(ILayer layer, bool enable) { L(layer).EnableMotionBlur = enable; }
		public void ChangeEnableMotionBlur(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnableMotionBlur(x, enable)); }

		public void ChangeEnable3D(ILayer layer, bool enable) { L(layer).Enable3D = enable; }
		public void ChangeEnable3D(ILayer[] layer, bool enable) { Each(layer, x => ChangeEnable3D(x, enable)); }

		public void ChangeFrameBlendMode(ILayer layer, FrameBlendMode blendMode) { L(layer).FrameBlendMode = blendMode; }
		public void ChangeFrameBlendMode(ILayer[] layer, FrameBlendMode blendMode) { Each(layer, x => ChangeFrameBlendMode(x, blendMode)); }

		public void ChangeEnableEffect(IEffect effect, bool enable) { E(effect).EnableEffect = enable; }
		public void ChangeEnableEffect(IEffect[] effect, bool enable) { Each(effect, x => ChangeEnableEffect(x, enable)); }

		public void ChangeLayerName(ILayer layer, string name) { L(layer).ItemName = name; }

		public void ChangeEffectName(IEffect effect, string name) { E(effect).ItemName = name; }

		/// <summary>
		/// Reverse is set on every call, so passing false clears an earlier reverse along with the
		/// new duration.
		/// </summary>
		public void ChangeDuration(ILayer layer, double time, bool reverse)
		{
			L(layer).Duration = time;
			L(layer).EnableReverse = reverse;
		}

		public void ChangeLayerTime(ILayer layer, double time) { L(layer).Position = time; }
		public void ChangeLayerTime(ILayer[] layer, double time) { Each(layer, x => ChangeLayerTime(x, time)); }

		/// <summary>
		/// The time is stored as given. DivideLayer converts a composition time with ToLocalTime
		/// before setting the same property, so callers here pass the layer's own time.
		/// </summary>
		public void ChangeInPoint(ILayer layer, double time) { L(layer).InPoint = time; }
		public void ChangeInPoint(ILayer[] layer, double time) { Each(layer, x => ChangeInPoint(x, time)); }

		public void ChangeOutPoint(ILayer layer, double time) { L(layer).OutPoint = time; }
		public void ChangeOutPoint(ILayer[] layer, double time) { Each(layer, x => ChangeOutPoint(x, time)); }

		public void ChangeCompositionSetting(IComposition composition, CompositionSetting setting) { C(composition).Setting = setting; }

		/// <summary>
		/// A parent that is the layer itself or one of its descendants is refused: the layer keeps its parent.
		/// </summary>
		public void ChangeParent(ILayer layer, ILayer newParent)
		{
			// A null newParent skips the check and clears the parent, since L(null) is just a null
			// cast.
			if (newParent == null || L(newParent).CheckParent(L(layer)))
				L(layer).Parent = L(newParent);
		}
		public void ChangeParent(ILayer[] layer, ILayer newParent) { Each(layer, x => ChangeParent(x, newParent)); }

		/// <summary>
		/// A refused parent leaves both the parent and the set time unchanged. A null parent clears
		/// the parent and still records setTime.
		/// </summary>
		public void ChangeParent(ILayer layer, ILayer newParent, double setTime)
		{
			if (newParent != null && !L(newParent).CheckParent(L(layer)))
				return;
			L(layer).Parent = L(newParent);
			L(layer).SetParentSetTime(setTime);
		}
		public void ChangeParent(ILayer[] layer, ILayer newParent, double setTime) { Each(layer, x => ChangeParent(x, newParent, setTime)); }
		#endregion

		#region コンポジション設定の変更
		public void ChangeShyCompositionSwitch(IComposition composition, bool enable) { C(composition).EnableShy = enable; }
		public void ChangeShyCompositionSwitch(IComposition[] composition, bool enable) { Each(composition, x => ChangeShyCompositionSwitch(x, enable)); }

		public void ChangeFrameBlendCompositionSwitch(IComposition composition, bool enable) { C(composition).EnableFrameBlend = enable; }
		public void ChangeFrameBlendCompositionSwitch(IComposition[] composition, bool enable) { Each(composition, x => ChangeFrameBlendCompositionSwitch(x, enable)); }

		public void ChangeMotionBlurCompositionSwitch(IComposition composition, bool enable) { C(composition).EnableMotionBlur = enable; }
		public void ChangeMotionBlurCompositionSwitch(IComposition[] composition, bool enable) { Each(composition, x => ChangeMotionBlurCompositionSwitch(x, enable)); }

		/// <summary>
		/// Full, Half, Third, Quarter and HalfQuarter render at 1, 1/2, 1/3, 1/4 and 1/8 of the size.
		/// </summary>
		public void ChangeResolutionRate(IComposition composition, ResolutionRateMode mode) { C(composition).ResolutionRate = new double[] { 1, 1 / 2.0, 1 / 3.0, 1 / 4.0, 1 / 8.0 }[(int)mode]; }
		/// <summary>
		/// Each composition gets the rate from the table above, indexed by the mode's integer
		/// value. An integer outside 0 to 4 throws IndexOutOfRangeException at the first
		/// composition.
		/// </summary>
		public void ChangeResolutionRate(IComposition[] composition, ResolutionRateMode mode) { Each(composition, x => ChangeResolutionRate(x, mode)); }
		#endregion

		#region アイテムとプラグインの取得
		/// <summary>
		/// Core's compositions are cast to the plug-in interface one by one, in the project's
		/// order.
		/// </summary>
		public IComposition[] GetComposition() { return Array.ConvertAll(this.project.GetComposition(), x => (IComposition)x); }

		public InputChild[] GetInputChild() { return this.project.Input.GetAllInputChild(); }

		public ReadOnlyDictionary<string, Type> GetAllRendererPlugin() { return Project.RendererPlugin; }
		/// <summary>
		/// Unlike the Get*Plugin lookups here, NewComposition indexes Project.RendererPlugin
		/// directly.
		/// </summary>
		public Type GetRendererPlugin(string pluginName) { return Plugin(Project.RendererPlugin, pluginName); }

		public ReadOnlyDictionary<string, Type> GetAllInputPlugin() { return Project.InputPlugin; }
		public Type GetInputPlugin(string pluginName) { return Plugin(Project.InputPlugin, pluginName); }

		public ReadOnlyDictionary<string, Type> GetAllEffectPlugin() { return Project.EffectPlugin; }
		public Type GetEffectPlugin(string pluginName) { return Plugin(Project.EffectPlugin, pluginName); }
		#endregion

		#region アイテムの追加
		/// <summary>
		/// Each path is made absolute against the current directory before loading. One file may
		/// give several children, and all of them go under the same itemDirectory. An empty file
		/// array still enters a new directory.
		/// </summary>
		public InputChild[] LoadFile(string itemDirectory, Type plugin, string[] file)
		{
			List<InputChild> items = new List<InputChild>();
			foreach (string f in file)
			{
				// A file the plug-in refuses gives no item.
				InputChild[] loaded = this.project.Input.AddInput(Path.GetFullPath(f), plugin);
				if (loaded != null)
					items.AddRange(loaded);
			}
			return AddItems(itemDirectory, items.ToArray());
		}

		public InputChild[] NewColorImage(string itemDirectory, Color color, Size size)
		{
			return AddItems(itemDirectory, this.project.Input.AddInput(new ColorImageInput(color, size)));
		}

		/// <summary>
		/// The renderer is the one setting.Renderer names.
		/// </summary>
		public InputChild[] NewComposition(string itemDirectory, CompositionSetting setting)
		{
			// The indexer throws KeyNotFoundException when setting.Renderer is not a key, where
			// GetRendererPlugin would give null. The composition is created in the project first,
			// then entered as an input, then in the item tree.
			InputBase item = this.project.AddComposition(Project.RendererPlugin[setting.Renderer], setting);
			return AddItems(itemDirectory, this.project.Input.AddInput(item));
		}
		#endregion

		#region レイヤとエフェクトの追加
		public ILayer AddLayer(IComposition composition, InputChild input, string sourceName) { return (ILayer)C(composition).AddLayer(input, sourceName); }

		public ILayer AddText(IComposition composition) { return (ILayer)C(composition).AddText(); }

		public ILayer AddShape(IComposition composition) { return (ILayer)C(composition).AddShape(); }

		public ILayer AddCamera(IComposition composition) { return (ILayer)C(composition).AddCamera(); }

		public ILayer AddNullObject(IComposition composition) { return (ILayer)C(composition).AddNullObject(); }

		public ILayer AddLight(IComposition composition) { return (ILayer)C(composition).AddLight(); }

		/// <summary>
		/// effect is a plug-in Type, such as one returned by GetEffectPlugin.
		/// </summary>
		public IEffect AddEffect(ILayer layer, Type effect) { return (IEffect)L(layer).AddEffect(effect); }
		#endregion

		#region レイヤの編集
		/// <summary>
		/// The single overload wraps the layer in a one-element array and returns element 0.
		/// </summary>
		public LayerData CopyLayer(ILayer layer) { return CopyLayer(new ILayer[] { layer })[0]; }
		/// <summary>
		/// The whole array is handed to the first layer's composition, so the layers are expected
		/// to share it. An empty array throws IndexOutOfRangeException.
		/// </summary>
		public LayerData[] CopyLayer(ILayer[] layer) { return L(layer[0]).CompositionProperty.CopyLayer(Array.ConvertAll(layer, L)); }

		public LayerData CutLayer(ILayer layer) { return CutLayer(new ILayer[] { layer })[0]; }
		public LayerData[] CutLayer(ILayer[] layer) { return L(layer[0]).CompositionProperty.CutLayer(Array.ConvertAll(layer, L)); }

		public ILayer PasteLayer(IComposition composition, LayerData data) { return PasteLayer(composition, new LayerData[] { data })[0]; }
		public ILayer[] PasteLayer(IComposition composition, LayerData[] data) { return Array.ConvertAll(C(composition).PasteLayer(data), x => (ILayer)x); }

		/// <summary>
		/// Splits the layer at divideTime, a composition time: the layer ends there and its copy,
		/// returned, starts there; both keep the layer's position and keyframes.
		/// </summary>
		public ILayer DivideLayer(ILayer layer, double divideTime)
		{
			ICompositionProperty comp = L(layer).CompositionProperty;
			// The copy is taken before OutPoint changes. If the order were reversed, the pasted
			// layer would also end at divideTime, and moving its InPoint there would leave it
			// nothing to show.
			ILayerProperty second = comp.PasteLayer(comp.CopyLayer(new ILayerProperty[] { L(layer) }))[0];
			// Each layer converts divideTime through its own ToLocalTime. Both layers keep the
			// same position, so they cut at the same composition time.
			L(layer).OutPoint = L(layer).ToLocalTime(divideTime);
			second.InPoint = second.ToLocalTime(divideTime);
			return (ILayer)second;
		}
		/// <summary>
		/// Each layer is split on its own; the second parts come back in the order of the input.
		/// </summary>
		public ILayer[] DivideLayer(ILayer[] layer, double divideTime) { return Array.ConvertAll(layer, x => DivideLayer(x, divideTime)); }
		#endregion

		#region エフェクトの編集
		public EffectData CopyEffect(IEffect effect) { return CopyEffect(new IEffect[] { effect })[0]; }
		/// <summary>
		/// All effects go to the first effect's layer for copying; an empty array throws
		/// IndexOutOfRangeException.
		/// </summary>
		public EffectData[] CopyEffect(IEffect[] effect) { return E(effect[0]).Layer.CopyEffect(Array.ConvertAll(effect, E)); }

		public EffectData CutEffect(IEffect effect) { return CutEffect(new IEffect[] { effect })[0]; }
		public EffectData[] CutEffect(IEffect[] effect) { return E(effect[0]).Layer.CutEffect(Array.ConvertAll(effect, E)); }

		public IEffect PasteEffect(ILayer layer, EffectData data) { return PasteEffect(layer, new EffectData[] { data })[0]; }
		public IEffect[] PasteEffect(ILayer layer, EffectData[] data) { return Array.ConvertAll(L(layer).PasteEffect(data), x => (IEffect)x); }
		#endregion

		#region プロパティとキーフレーム
		/// <summary>
		/// Names are listed in Managers order: the input's properties first, then the layer's.
		/// </summary>
		public string[] GetPropertyNames(ILayer layer) { return Array.ConvertAll(Managers(layer), x => x.PropertyName); }
		public string[] GetPropertyNames(IEffect effect) { return Array.ConvertAll(E(effect).GetPropertyManager(), x => x.PropertyName); }

		public bool GetMakeKeyFrame(ILayer layer, string propertyName) { return Manager(layer, propertyName).MakeKeyFrame; }
		public bool GetMakeKeyFrame(IEffect effect, string propertyName) { return Manager(effect, propertyName).MakeKeyFrame; }
		public void ChangeMakeKeyFrame(ILayer layer, string propertyName, bool enable) { Manager(layer, propertyName).MakeKeyFrame = enable; }
		public void ChangeMakeKeyFrame(IEffect effect, string propertyName, bool enable) { Manager(effect, propertyName).MakeKeyFrame = enable; }

		public PropertyBase GetProperty(ILayer layer, string propertyName, double time) { return Manager(layer, propertyName).GetProperty(time); }
		public PropertyBase GetProperty(IEffect effect, string propertyName, double time) { return Manager(effect, propertyName).GetProperty(time); }
		/// <summary>
		/// The manager is chosen by property.PropertyName, so the property object names its own
		/// target. time matters only when that property's make-keyframe switch is on.
		/// </summary>
		public void SetProperty(ILayer layer, PropertyBase property, double time) { Set(Manager(layer, property.PropertyName), property, time); }
		public void SetProperty(IEffect effect, PropertyBase property, double time) { Set(Manager(effect, property.PropertyName), property, time); }

		public KeyFrame FindKeyFrame(ILayer layer, string propertyName, Predicate<KeyFrame> match) { return Manager(layer, propertyName).Find(match); }
		public KeyFrame FindKeyFrame(IEffect effect, string propertyName, Predicate<KeyFrame> match) { return Manager(effect, propertyName).Find(match); }
		/// <summary>
		/// The keyframe is added whatever the make-keyframe switch says; its property's name picks
		/// the manager.
		/// </summary>
		public void AddKeyFrame(ILayer layer, KeyFrame keyFrame) { Manager(layer, keyFrame.Property.PropertyName).Add(keyFrame); }
		public void AddKeyFrame(IEffect effect, KeyFrame keyFrame) { Manager(effect, keyFrame.Property.PropertyName).Add(keyFrame); }
		/// <summary>
		/// The keyframe is chosen by its time in the layer's own time, as with the other keyframe
		/// methods.
		/// </summary>
		public void RemoveKeyFrame(ILayer layer, string propertyName, double time) { Manager(layer, propertyName).Remove(time); }
		public void RemoveKeyFrame(IEffect effect, string propertyName, double time) { Manager(effect, propertyName).Remove(time); }
		#endregion
	}
}
