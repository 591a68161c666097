/*
 * Two expression-control effects that each publish one editable value: ExpressionFontControl a
 * FontProperty and ExpressionCheckBoxControl a BooleanProperty that defaults to false. In
 * GetControl, each is paired with an edit control that carries the same name string as its
 * property.
 */
using System.Windows.Forms;

using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;

using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;

namespace NiVE2.PresetPlugin.Effect
{
	/// <summary>
	/// フォント制御
	/// </summary>
	public class ExpressionFontControl : ExpressionControlEffectBase
	{
		public override string PluginName { get { return "フォント制御"; } }

		public override PropertyBase[] GetDefaultProperty()
		{
			// The Font is disposed when the return leaves this using block, right after the
			// FontProperty constructor has received it.
			using (var font = new System.Drawing.Font("MS UI Gothic", 9, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128))
			    return new PropertyBase[] { new FontProperty("フォント", font) };
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { new FontPropertyEditControl("フォント") };
		}
	}

	/// <summary>
	/// チェックボックス制御
	/// </summary>
	public class ExpressionCheckBoxControl : ExpressionControlEffectBase
	{
		public override string PluginName { get { return "チェックボックス制御"; } }

		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[] { new BooleanProperty("チェックボックス",false) };
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[] { new BooleanPropertyEditControl("チェックボックス") };
		}
	}
}
