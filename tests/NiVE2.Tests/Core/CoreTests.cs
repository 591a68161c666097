/*
 * Builds small projects in memory, renders single frames or audio from them, and checks the
 * results pixel by pixel. Each Fact passes the name of a static body to InProgram.Run. The bodies
 * share helpers that add a 64×48 composition, a 16×16 solid layer or rows of an addable property,
 * look up property managers by name, and read a pixel back from a frame. Each body makes its own
 * Project, and the expression body also sets the static Project.EnableExpression switch.
 */
using System.Drawing;
using System.Linq;
using NiVE2.Core;
using NiVE2.Core.Shape;
using NiVE2.Core.Input;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.Core
{
	public class CoreTests
	{
		/// <summary>
		/// Key under which the renderer plugin is looked up in Project.RendererPlugin; the same
		/// string is passed into each CompositionSetting as its renderer name.
		/// </summary>
		private const string Renderer = "NiVE2.PresetPlugin.Renderer.StandardRenderer";

		internal static ICompositionProperty NewComposition(Project project, double frameRate = 30)
		{
			// The item is dropped here; callers that nest the composition use the other overload.
			InputChild item;
			return NewComposition(project, out item, frameRate);
		}

		/// <summary>
		/// The composition added last, and its item, from which a layer of another composition nests it.
		/// </summary>
		internal static ICompositionProperty NewComposition(Project project, out InputChild item, double frameRate = 30)
		{
			// AddInput returns an array of items and the first is taken; the composition is 64×48
			// at the given frame rate, and the other setting numbers are the same for every test.
			item = project.Input.AddInput(project.AddComposition(Project.RendererPlugin[Renderer], new CompositionSetting("comp", Renderer, new Size(64, 48), frameRate, 2, 180, 0, 4)))[0];
			// Taking the last element relies on the composition just added being at the end of
			// GetComposition's array.
			ICompositionProperty[] all = project.GetComposition();
			return all[all.Length - 1];
		}

		internal static Color Pixel(NBitmap image, int x, int y)
		{
			byte[] d = image.GetData();
			// Frame data is four bytes per pixel in blue, green, red, alpha order, row after row:
			// pixel (32, 24) of a 64-wide frame starts at (24 × 64 + 32) × 4 = 6272, and its alpha
			// is byte 6275.
			int i = (y * image.Width + x) * 4;
			return Color.FromArgb(d[i + 3], d[i + 2], d[i + 1], d[i]);
		}

		internal static IPropertyManager Manager(IPropertyManager[] managers, string name)
		{
			// First throws if no manager has that name, so a renamed property fails the test here.
			return managers.First(m => m.PropertyName == name);
		}

		internal static ILayerProperty Solid(Project project, ICompositionProperty comp, Color color)
		{
			// The solid keeps its default transform, which SolidLayer shows puts it over the frame
			// centre.
			return comp.AddLayer(project.Input.AddInput(new ColorImageInput(color, new Size(16, 16)))[0], "solid");
		}

		/// <summary>
		/// Adds a set of the type to an addable property as its row's add button does, and gives the set's rows.
		/// </summary>
		internal static IPropertyManager[] AddSet(IPropertyManager list, System.Type type)
		{
			var addable = (IAddablePropertyManager)list;
			// The cast assumes the list's default value is an AddablePropertyBase; its
			// CreateProperty builds a set of the requested type, and GetPropertyManager then gives
			// only that set's managers.
			PropertySetBase set = ((AddablePropertyBase)addable.DefaultProperty).CreateProperty(type);
			addable.AddProperty(set, true);
			return addable.GetPropertyManager(set);
		}

		[Fact]
		public void SolidLayerRendersItsColourAtItsPosition()
		{
			// The test body is passed to InProgram.Run by name rather than called directly.
			InProgram.Run(GetType(), nameof(SolidLayer));
		}

		public static void SolidLayer()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			InputChild[] solid = project.Input.AddInput(new ColorImageInput(Color.Red, new Size(16, 16)));
			comp.AddLayer(solid[0], "solid");
			// At 0.5 s the 16×16 red solid covers the centre pixel (32, 24), while (2, 2) lies
			// outside it and must keep alpha 0, so the background is transparent.
			NBitmap frame = comp.RenderingImage(0.5);
			Assert.Equal(new Size(64, 48), frame.Size);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 32, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 2, 2).A);
		}

		[Fact]
		public void KeyFramesMoveALayer()
		{
			InProgram.Run(GetType(), nameof(KeyFrames));
		}

		public static void KeyFrames()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			IPropertyManager position = Manager(Solid(project, comp, Color.Red).GetLayerMaterialManager(), "位置");
			// Two linear keys move the layer's x from 0 at time 0 to 32 at time 1.
			position.Add(new KeyFrame(0, new VertexProperty("位置", new Vertex(0, 24, 0), double.MaxValue, double.MinValue), PropertyInterpolationType.Liner));
			position.Add(new KeyFrame(1, new VertexProperty("位置", new Vertex(32, 24, 0), double.MaxValue, double.MinValue), PropertyInterpolationType.Liner));
			// At 0.5 the interpolated x is 16, so the 16-pixel-wide solid reaches x = 20 but stops
			// before x = 26.
			NBitmap frame = comp.RenderingImage(0.5);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 20, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 26, 24).A);
		}

		[Fact]
		public void ParentMovesItsChild()
		{
			InProgram.Run(GetType(), nameof(Parent));
		}

		public static void Parent()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			ILayerProperty parent = comp.AddNullObject();
			ILayerProperty child = Solid(project, comp, Color.Red);
			child.Parent = parent;
			child.SetParentSetTime(0);
			// Moving the null object to x = 48 carries the child with it: x = 52 turns red, and x
			// = 30, inside the child's unmoved area around the centre, stays empty.
			Manager(parent.GetLayerMaterialManager(), "位置").DefaultProperty = new VertexProperty("位置", new Vertex(48, 24, 0), double.MaxValue, double.MinValue);
			NBitmap frame = comp.RenderingImage(0);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 52, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 30, 24).A);
		}

		[Fact]
		public void EffectChangesTheFrame()
		{
			InProgram.Run(GetType(), nameof(Effect));
		}

		public static void Effect()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			Solid(project, comp, Color.Red).AddEffect(Project.EffectPlugin["NiVE2.PresetPlugin.Effect.InverseColor"]);
			// Inverting red (255, 0, 0) gives (0, 255, 255), which is Color.Cyan.
			Assert.Equal(Color.Cyan.ToArgb(), Pixel(comp.RenderingImage(0), 32, 24).ToArgb());
		}

		/// <summary>
		/// A camera zoomed to twice its default (888.9) shows a 3-D layer twice as large.
		/// </summary>
		[Fact]
		public void CameraSeesA3DLayer()
		{
			InProgram.Run(GetType(), nameof(Camera));
		}

		public static void Camera()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			Solid(project, comp, Color.Red).Enable3D = true;
			Manager(comp.AddCamera().GetLayerMaterialManager(), "ズーム").DefaultProperty = new NumberProperty("ズーム", 1777.8, double.MaxValue, double.MinValue);
			// At zoom 1777.8 the 16×16 layer appears 32 pixels wide around the centre, spanning x
			// = 16 to 48, so x = 18 is red and x = 12 is empty.
			NBitmap frame = comp.RenderingImage(0);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 18, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 12, 24).A);
		}

		/// <summary>
		/// An ambient light (of the default strength 100) lights a 3-D layer at half its colour.
		/// </summary>
		[Fact]
		public void LightShadesA3DLayer()
		{
			InProgram.Run(GetType(), nameof(Light));
		}

		public static void Light()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			Solid(project, comp, Color.Red).Enable3D = true;
			IPropertyManager[] light = comp.AddLight().GetInputMaterialManager();
			// The selection is changed on a copy, and the copy is then assigned back, so the
			// manager receives the new value through its DefaultProperty setter.
			var type = (SelectableProperty)Manager(light, "種類").DefaultProperty.Copy();
			type.Selected = 3;
			Manager(light, "種類").DefaultProperty = type;
			Color c = Pixel(comp.RenderingImage(0), 32, 24);
			Assert.Equal(255, c.A);
			// Half of 255 is about 128, so the red channel is checked within 120..136 while the
			// layer stays fully opaque.
			Assert.InRange(c.R, 120, 136);
		}

		[Fact]
		public void PropertyScriptDrivesAProperty()
		{
			InProgram.Run(GetType(), nameof(Script));
		}

		public static void Script()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			IPropertyManager opacity = Manager(Solid(project, comp, Color.Red).GetLayerMaterialManager(), "不透明度");
			opacity.SetScript("return time * 100;");
			opacity.EnablePropertyScript = true;
			// The script returns time × 100, so at 0.5 s the opacity is 50 and alpha is about 255
			// × 0.5 ≈ 128, checked within 120..136.
			Assert.InRange(Pixel(comp.RenderingImage(0.5), 32, 24).A, 120, 136);
		}

		[Fact]
		public void ExpressionDrivesAProperty()
		{
			InProgram.Run(GetType(), nameof(CSharpExpression));
		}

		public static void CSharpExpression()
		{
			// Expressions are enabled through a static flag, set before the project is made.
			Project.EnableExpression = true;
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			ILayerProperty layer = Solid(project, comp, Color.Red);
			// The expression code uses the names property and thisItem to set the layer's position
			// to (8, 24).
			layer.LayerMaterialExpression.MainCode = "property.SetProperty(thisItem, new VertexProperty(\"位置\", new Vertex(8, 24, 0), double.MaxValue, double.MinValue));";
			layer.EnableLayerExpression = true;
			NBitmap frame = comp.RenderingImage(0);
			// A null Exception means no error was recorded for the expression; centred at x = 8,
			// the solid spans 0..16, so x = 4 is red and the centre x = 32 is empty.
			Assert.Null(layer.LayerMaterialExpression.Exception);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 4, 24).ToArgb());
			Assert.Equal(0, Pixel(frame, 32, 24).A);

			// An expression that runs past its timer is stopped.
			layer.LayerMaterialExpression.MainCode = "timer.Interval = 50; for (int i = 0; i < 40; i++) System.Threading.Thread.Sleep(50);";
			// The new code sleeps 40 × 50 ms = 2 s, far past the 50 ms interval it sets on the
			// timer.
			comp.RenderingImage(0.5);
			// The expected text comes from a new CodeTimeoutException, so only the message is
			// compared, not the exception type.
			Assert.Equal(new NiVE2.CodeDom.CodeTimeoutException().Message, layer.LayerMaterialExpression.Exception.Message);
		}

		[Fact]
		public void NestedCompositionDrawsAsALayer()
		{
			InProgram.Run(GetType(), nameof(Nested));
		}

		public static void Nested()
		{
			var project = new Project();
			InputChild inner;
			ILayerProperty solid = Solid(project, NewComposition(project, out inner), Color.Red);
			// The solid sits at (8, 8) inside the inner composition; both compositions are 64×48
			// and the nested layer keeps its default place, so the solid lands at the same spot in
			// the outer frame, covering (4, 4) but not the centre.
			Manager(solid.GetLayerMaterialManager(), "位置").DefaultProperty = new VertexProperty("位置", new Vertex(8, 8, 0), double.MaxValue, double.MinValue);
			// Created after the inner one, so NewComposition's last-in-list lookup returns the
			// outer composition.
			ICompositionProperty outer = NewComposition(project);
			outer.AddLayer(inner, "inner");
			NBitmap frame = outer.RenderingImage(0);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 4, 4).ToArgb());
			Assert.Equal(0, Pixel(frame, 32, 24).A);
		}

		[Fact]
		public void TextLayerDraws()
		{
			InProgram.Run(GetType(), nameof(Text));
		}

		public static void Text()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			ILayerProperty layer = comp.AddText();
			Manager(layer.GetLayerMaterialManager(), "アンカーポイント").DefaultProperty = new VertexProperty("アンカーポイント", new Vertex(32, 24, 0), double.MaxValue, double.MinValue);
			IPropertyManager[] text = layer.GetInputMaterialManager();
			Manager(text, "テキスト").DefaultProperty = new StringProperty("テキスト", "W");
			byte[] d = comp.RenderingImage(0).GetData();
			int ink = 0;
			// i starts at 3 and steps by 4, so d[i] is each pixel's alpha and d[i - 1] its red
			// byte; a pixel counts as ink when it is mostly opaque and low in red.
			for (int i = 3; i < d.Length; i += 4)
				if (d[i] > 128 && d[i - 1] < 64) ink++;
			// At least 50 ink pixels must be drawn, and no more than half of the 3072-pixel frame
			// (1536).
			Assert.InRange(ink, 50, 64 * 48 / 2);
		}

		/// <summary>
		/// The shape's points are composition pixels.
		/// </summary>
		[Fact]
		public void ShapeLayerDraws()
		{
			InProgram.Run(GetType(), nameof(Shape));
		}

		public static void Shape()
		{
			var project = new Project();
			ICompositionProperty comp = NewComposition(project);
			// The first input material row of the shape layer is used as its contents list, and
			// the path and fill sets are added to it.
			IPropertyManager contents = comp.AddShape().GetInputMaterialManager()[0];
			// The path starts at (4, 4) and is followed by three linear points, outlining the
			// square from 4 to 20 on each side; its centre (12, 12) is filled red, and the frame
			// centre is not.
			IPropertyManager[] path = AddSet(contents, typeof(ShapePointPropertySet));
			Manager(path, "開始点").DefaultProperty = new VertexProperty("開始点", new PointF(4, 4), double.MaxValue, double.MinValue);
			foreach (PointF p in new[] { new PointF(20, 4), new PointF(20, 20), new PointF(4, 20) })
				Manager(AddSet(Manager(path, "ポイント"), typeof(LinearPointPropertySet)), "点").DefaultProperty = new VertexProperty("点", p, double.MaxValue, double.MinValue);
			Manager(AddSet(contents, typeof(FillPropertySet)), "色").DefaultProperty = new ColorProperty("色", Color.Red);
			NBitmap frame = comp.RenderingImage(0);
			Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 12, 12).ToArgb());
			Assert.Equal(0, Pixel(frame, 32, 24).A);

			// The start point's script counts though a later point's script gives nothing.
			IPropertyManager start = Manager(path, "開始点");
			start.SetScript("return [44, 4, 0];");
			start.EnablePropertyScript = true;
			// The added point repeats the last corner (4, 20), so the outline is the same whether
			// or not its script, which returns nothing, replaces that value.
			IPropertyManager again = Manager(AddSet(Manager(path, "ポイント"), typeof(LinearPointPropertySet)), "点");
			again.DefaultProperty = new VertexProperty("点", new PointF(4, 20), double.MaxValue, double.MinValue);
			again.SetScript("var a = 1;");
			again.EnablePropertyScript = true;
			// With the start at (44, 4), the closing edge from (4, 20) crosses y = 6 at x = 4 +
			// 14/16 × 40 = 39, so that row is filled from x = 20 to 39 and (30, 6) is red; with
			// the start still at (4, 4), the pixel would lie outside the square.
			Assert.Equal(Color.Red.ToArgb(), Pixel(comp.RenderingImage(0), 30, 6).ToArgb());
		}

		/// <summary>
		/// No built-in item gives sound, so a nested composition's layer mixes half a second of silence.
		/// </summary>
		[Fact]
		public void AudioOfALayerMixes()
		{
			InProgram.Run(GetType(), nameof(Audio));
		}

		public static void Audio()
		{
			var project = new Project();
			InputChild inner;
			// Only the item is needed; the inner composition gets no layers.
			NewComposition(project, out inner);
			ICompositionProperty outer = NewComposition(project);
			outer.AddLayer(inner, "inner");
			Assert.True(outer.CheckAudio());
			byte[] pcm = outer.RenderingAudio(0.25, 0.5);
			// Half a second in the reference format is nSamplesPerSec / 2 sample frames of
			// nBlockAlign bytes each, and the byte count must match that exactly.
			Assert.Equal(ReferenceData.WaveFormat.nSamplesPerSec / 2 * ReferenceData.WaveFormat.nBlockAlign, pcm.Length);
			Assert.All(pcm, b => Assert.Equal(0, b));
		}
	}
}
