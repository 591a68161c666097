using System;
using System.Drawing;
using System.Linq;
using NiVE2.Core;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Tests.Core;
using NiVE2.Utils;

namespace NiVE2.Tests.Effects
{
	/// <summary>
	/// An item whose image is a bitmap the test draws: a ColorImageInput of the drawing's size that
	/// returns a copy of the drawing.
	/// </summary>
	public class DrawnInput : ColorImageInput
	{
		private readonly NBitmap image;

		public DrawnInput(Size size, Action<Graphics> draw) : base(Color.Transparent, size)
		{
			using (var bitmap = new Bitmap(size.Width, size.Height))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
					draw(g);
				this.image = new NBitmap(bitmap);
			}
		}

		public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
		{
			return this.image.Copy();
		}
	}

	/// <summary>
	/// Helpers the effect tests share: a layer of a drawn or solid item, an effect added as the
	/// program adds it, and its properties set through the property managers.
	/// </summary>
	internal static class Fx
	{
		internal static ILayerProperty Layer(Project project, ICompositionProperty comp, InputChild item)
		{
			return comp.AddLayer(project.Input.AddInput(item)[0], item.MediaName);
		}

		/// <summary>A 64x48 layer, white on the left half and black on the right.</summary>
		internal static ILayerProperty Halves(Project project, ICompositionProperty comp)
		{
			return Layer(project, comp, new DrawnInput(new Size(64, 48), g => { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 0, 0, 32, 48); }));
		}

		internal static IEffectProperty Add(ILayerProperty layer, string name)
		{
			return layer.AddEffect(Project.EffectPlugin["NiVE2.PresetPlugin.Effect." + name]);
		}

		internal static void Set(IEffectProperty effect, string name, object value)
		{
			IPropertyManager manager = effect.GetPropertyManager().First(m => m.PropertyName == name);
			PropertyBase property = manager.DefaultProperty.Copy();
			property.Value = value;
			manager.DefaultProperty = property;
		}
	}
}
