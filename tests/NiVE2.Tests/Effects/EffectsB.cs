using System;
using System.Drawing;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using NiVE2.Utils;

namespace NiVE2.Tests.Effects
{
	/// <summary>
	/// Helpers of the effect tests G-Z and the renderer tests: solid layers, a pattern built from
	/// solids in a nested composition, and properties set as the property panel sets them.
	/// </summary>
	internal static class EffectsB
	{
		internal static ILayerProperty Solid(Project project, ICompositionProperty comp, Color color, int width, int height)
		{
			InputChild[] solid = project.Input.AddInput(new ColorImageInput(color, new Size(width, height)));
			return comp.AddLayer(solid[0], "solid");
		}

		internal static IEffectProperty Add(ILayerProperty layer, string effect)
		{
			return layer.AddEffect(Project.EffectPlugin["NiVE2.PresetPlugin.Effect." + effect]);
		}

		internal static void Set(IPropertyManager[] managers, string name, object value)
		{
			IPropertyManager manager = Array.Find(managers, m => m.PropertyName == name);
			PropertyBase property = manager.DefaultProperty.Copy();
			property.Value = value;
			manager.DefaultProperty = property;
		}

		/// <summary>A 64x48 nested composition, filled by fill, as a layer of comp.</summary>
		internal static ILayerProperty Nested(Project project, ICompositionProperty comp, Action<ICompositionProperty> fill)
		{
			const string renderer = "NiVE2.PresetPlugin.Renderer.StandardRenderer";
			InputChild[] item = project.Input.AddInput(project.AddComposition(Project.RendererPlugin[renderer], new CompositionSetting("pattern", renderer, new Size(64, 48), 30, 2, 180, 0, 4)));
			fill(project.GetComposition()[project.GetComposition().Length - 1]);
			return comp.AddLayer(item[0], "pattern");
		}

		/// <summary>A 64x48 layer whose left half is black and right half white.</summary>
		internal static ILayerProperty Halves(Project project, ICompositionProperty comp)
		{
			return Nested(project, comp, pattern =>
			{
				Set(Solid(project, pattern, Color.Black, 32, 48).GetLayerMaterialManager(), "位置", new Vertex(16, 24, 0));
				Set(Solid(project, pattern, Color.White, 32, 48).GetLayerMaterialManager(), "位置", new Vertex(48, 24, 0));
			});
		}

		internal static string Dump(NBitmap frame)
		{
			var sb = new System.Text.StringBuilder("\n");
			for (int y = 0; y < frame.Height; y += 2)
			{
				for (int x = 0; x < frame.Width; x++)
				{
					Color c = CoreTests.Pixel(frame, x, y);
					sb.Append(c.A == 0 ? ' ' : (char)('0' + (c.R + c.G + c.B) * 9 / 765));
				}
				sb.Append('\n');
			}
			return sb.ToString();
		}

		/// <summary>The frame at 0.5 s of a new composition holding one solid with the effect, set by set.</summary>
		internal static NBitmap Render(Color color, int width, int height, string effect, Action<IPropertyManager[]> set)
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			IEffectProperty fx = Add(Solid(project, comp, color, width, height), effect);
			if (set != null) set(fx.GetPropertyManager());
			return comp.RenderingImage(0.5);
		}

		/// <summary>The frame at 0.5 s of a new composition holding the black and white halves with the effect.</summary>
		internal static NBitmap RenderHalves(string effect, Action<IPropertyManager[]> set)
		{
			var project = new Project();
			ICompositionProperty comp = CoreTests.NewComposition(project);
			IEffectProperty fx = Add(Halves(project, comp), effect);
			if (set != null) set(fx.GetPropertyManager());
			return comp.RenderingImage(0.5);
		}

		/// <summary>Adds a set to the addable property named name, as its Add button does, and sets the set's position.</summary>
		internal static void AddPoint(IPropertyManager[] managers, string name, Vertex position)
		{
			var manager = (IAddablePropertyManager)Array.Find(managers, m => m.PropertyName == name);
			var addable = (AddablePropertyBase)manager.DefaultProperty;
			PropertySetBase set = addable.CreateProperty(addable.PropertyTypes[0]);
			manager.AddProperty(set, true);
			Set(manager.GetPropertyManager(set), "位置", position);
		}
	}
}
