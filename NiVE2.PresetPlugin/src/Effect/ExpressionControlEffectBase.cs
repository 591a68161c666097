/*
 * Defines three effect plugins on ExpressionControlEffectBase, each exposing one property together
 * with a matching edit control: a number slider, an angle and a color. Each class overrides only
 * PluginName, GetDefaultProperty and GetControl. In each class the property name matches the name
 * passed to its edit control.
 */
using System.Drawing;

using NiVE2.Plugin;
using NiVE2.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	public class ExpressionSliderControl : ExpressionControlEffectBase
	{
		public override string PluginName { get { return "スライダ制御"; } }
		public override PropertyBase[] GetDefaultProperty()
		{
			// Starts at 0 and passes double.MaxValue and double.MinValue as its limits, so the
			// slider value is effectively unbounded.
			return new PropertyBase[] { new NumberProperty("スライダ", 0, double.MaxValue, double.MinValue) };
		}
		public override PropertyEditControlBase[] GetControl() { return new PropertyEditControlBase[] { new Plugin.Controls.NumberPropertyEditControl("スライダ", 1, Plugin.Controls.NumberPropertyEditControlType.Int) }; }
	}
	public class ExpressionRadianControl : ExpressionControlEffectBase
	{
		public override string PluginName { get {return "角度制御"; } }
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[] { new RadianProperty("角度", 0, 0) };
		}
		public override PropertyEditControlBase[] GetControl() { return new PropertyEditControlBase[] { new Plugin.Controls.RadianPropertyEditControl("角度") }; }
	}
	public class ExpressionColorControl : ExpressionControlEffectBase
	{
		public override string PluginName { get { return "カラー制御"; } }
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[] { new ColorProperty("色", Color.Red) };
		}
		public override PropertyEditControlBase[] GetControl() { return new PropertyEditControlBase[] { new Plugin.Controls.ColorPropertyEditControl("色") }; }
	}
}
