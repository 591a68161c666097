/*
 * Declares an expression-control effect that carries one text property. The default-property list
 * and the edit-control list each hold one entry, linked by the shared name テキスト, and the default
 * text is an empty string.
 */
using System;
using NiVE2.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
	public class ExpressionTextControl : ExpressionControlEffectBase
	{
		public override String PluginName{
			get{
				return "テキスト制御";
			}
		}

		public override PropertyBase[] GetDefaultProperty(){
			return new PropertyBase[]{
				new StringProperty(
					"テキスト",
					""
				)
			};
		}

		public override PropertyEditControlBase[] GetControl(){
			return new PropertyEditControlBase[]{
				new StringPropertyEditControl(
					"テキスト"
				)
			};
		}
	}
}
