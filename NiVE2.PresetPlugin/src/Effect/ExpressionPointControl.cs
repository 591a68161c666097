/*
 * Declares an expression control effect with a single vertex property, paired with one vertex edit
 * control under the same key.
 */
namespace NiVE2.PresetPlugin.Effect {
	public class ExpressionPointControl : ExpressionControlEffectBase {

		public override string PluginName {
			get {
				return "ポイント制御";
			}
		}

		public override NiVE2.Plugin.Interface.PropertyBase[] GetDefaultProperty() {
			// The vertex starts at a default-constructed Vertex, with double.MaxValue and
			// double.MinValue as the limits.
			return new NiVE2.Plugin.Interface.PropertyBase[1] { new NiVE2.Plugin.Property.VertexProperty("ポイント", new NiVE2.Drawing.Vertex(), double.MaxValue, double.MinValue) };
		}

		public override NiVE2.Plugin.Interface.PropertyEditControlBase[] GetControl() {
			return new NiVE2.Plugin.Interface.PropertyEditControlBase[1] { new NiVE2.Plugin.Controls.VertexPropertyEditControl("ポイント", 1.0, NiVE2.Plugin.Controls.VertexPropertyEditControlType.Vertex) };
		}

	}
}
