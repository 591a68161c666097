/*
 * Expression control effect with a single property for picking a layer. Initialize stores the
 * layer before calling the base, and GetControl reads that layer's composition, so Initialize must
 * come first.
 */
namespace NiVE2.PresetPlugin.Effect
{
	using NiVE2.Plugin.Interface;
	using NiVE2.Plugin.Property;
	using NiVE2.Plugin.Controls;
	using NiVE2.Plugin.Utils;

	/// <summary>
	/// エクスプレッション - レイヤー制御
	/// </summary>
	public class ExpressionLayerControl : ExpressionControlEffectBase
	{
		private ILayer l;


		public override string PluginName
		{
			get { return "レイヤー制御"; }
		}


		public override void Initialize(ILayer layer)
		{
			this.l = layer;
			base.Initialize(layer);
		}


		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new LayerSelectableProperty("レイヤー"),
			};
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new LayerSelectablePropertyEditControl("レイヤー", this.l.Composition, SpecialItemType.NoSpecial),
			};
		}
	}
}
