// An automation script for NiVE2.exe -run (see the README's "Start").
using System;
using System.Drawing;
using NiVE2.CodeDom.Automation;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;

/// <summary>
/// Makes the composition "demo" (160x120, 10 fps, 3 s): the white text "NiVE2" at the top left
/// over a blue solid, filled yellow by an effect, that fades in over the first second and is
/// divided in two at 1.5 s. A layer added later lies under the earlier ones.
/// </summary>
public class Demo : IAutomation
{
	public void Execute(IAutomationManager m)
	{
		string renderer = "NiVE2.PresetPlugin.Renderer.StandardRenderer";
		m.NewComposition("", new CompositionSetting("demo", renderer, new Size(160, 120), 10, 3, 180, 0, 4));
		IComposition comp = Array.Find(m.GetComposition(), x => x.Setting.Name == "demo");

		ILayer text = m.AddText(comp);
		m.SetProperty(text, new StringProperty("テキスト", "NiVE2"), 0);
		m.SetProperty(text, new ColorProperty("文字色", Color.White), 0);
		m.SetProperty(text, new VertexProperty("アンカーポイント", new Vertex(80, 60, 0), double.MaxValue, double.MinValue), 0);

		ILayer solid = m.AddLayer(comp, m.NewColorImage("solids", Color.Blue, new Size(160, 120))[0], "solid");
		IEffect fill = m.AddEffect(solid, m.GetEffectPlugin("NiVE2.PresetPlugin.Effect.FillColor"));
		m.SetProperty(fill, new ColorProperty("色", Color.Yellow), 0);
		m.ChangeMakeKeyFrame(solid, "不透明度", true);
		m.SetProperty(solid, new NumberProperty("不透明度", 0, 100, 0), 0);
		m.SetProperty(solid, new NumberProperty("不透明度", 100, 100, 0), 1);

		m.DivideLayer(solid, 1.5);
	}
}
