using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using NiVE2.Core.Shape;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.Shape
{
	public class ShapeTests
	{

		/// <summary>
		/// Adds a set the way the addable row does: CreateProperty, then InitializeDefaultProperty.
		/// </summary>
		private static T Add<T>(AddablePropertyBase list) where T : PropertySetBase
		{
			T p = (T)list.CreateProperty(typeof(T));
			p.InitializeDefaultProperty();
			PropertySetBase[] sets = list.Properties;
			Array.Resize(ref sets, sets.Length + 1);
			sets[sets.Length - 1] = p;
			list.Properties = sets;
			return p;
		}

		private static void Path(AddablePropertyBase list, int type, params PointF[] points)
		{
			ShapePointPropertySet path = Add<ShapePointPropertySet>(list);
			path.ShapeType.Selected = type;
			path.StartPoint.PointFValue = points[0];
			for (int i = 1; i < points.Length; i++)
				Add<LinearPointPropertySet>(path.PointList).Point.PointFValue = points[i];
		}

		private static PointF[] Square(float x, float y, float size)
		{
			return new[] { new PointF(x, y), new PointF(x + size, y), new PointF(x + size, y + size), new PointF(x, y + size) };
		}

		/// <summary>
		/// A star (tips 40, dents 20 from its centre) with a red fill and a 4 pixel blue line; a
		/// 10 pixel green square with a repeater of 3 copies 20 pixels apart; a blue square moved
		/// to (150, 150) and scaled by 200%.
		/// </summary>
		private static ShapeAddableProperty Contents()
		{
			ShapeAddableProperty contents = (ShapeAddableProperty)new ShapeInput().GetDefaultProperty()[0];

			AddablePropertyBase star = Add<ShapeGroupPropertySet>(contents).Group;
			PointF[] p = new PointF[11];
			for (int i = 0; i < 11; i++)
			{
				double a = (-90 + 36 * i) * Math.PI / 180;
				double r = i % 2 == 0 ? 40 : 20;
				p[i] = new PointF((float)(50 + r * Math.Cos(a)), (float)(50 + r * Math.Sin(a)));
			}
			Path(star, 1, p); // 星: left open, the last point repeats the first
			Add<FillPropertySet>(star).Color.Color = Color.Red;
			LinePropertySet line = Add<LinePropertySet>(star);
			line.Color.Color = Color.Blue;
			line.Width.DoubleValue = 4;

			AddablePropertyBase row = Add<ShapeGroupPropertySet>(contents).Group;
			Path(row, 0, Square(5, 150, 10));
			RepeaterPropertySet repeater = Add<RepeaterPropertySet>(row);
			repeater.CopyCount.DoubleValue = 3;
			repeater.Position.PointFValue = new PointF(20, 0);
			Add<FillPropertySet>(row).Color.Color = Color.Lime;

			AddablePropertyBase moved = Add<ShapeGroupPropertySet>(contents).Group;
			Path(moved, 0, Square(0, 0, 10));
			TransformPropertySet transform = Add<TransformPropertySet>(moved);
			transform.Position.PointFValue = new PointF(150, 150);
			transform.Scale.SizeFValue = new SizeF(200, 200);
			Add<FillPropertySet>(moved).Color.Color = Color.Blue;

			return contents;
		}

		private static Color Pixel(NBitmap image, int x, int y)
		{
			byte[] d = image.GetData();
			int i = (y * image.Width + x) * 4;
			return Color.FromArgb(d[i + 3], d[i + 2], d[i + 1], d[i]);
		}

		[Fact]
		public void ShapeLayerImageFillsStrokesRepeatsAndMoves()
		{
			InputChild child = new ShapeInput().GetChildInput()[0];
			var property = new System.Collections.Generic.Dictionary<string, PropertyBase>();
			property.Add("コンテンツ", Contents());

			using (NBitmap image = child.GetImage(0, new FixedComposition(new Size(200, 200)), new ReadOnlyDictionary<string, PropertyBase>(property)))
			{
				Assert.Equal(new Size(200, 200), image.Size);
				Assert.Equal(Color.Red.ToArgb(), Pixel(image, 50, 50).ToArgb());
				// On the edge from the top tip (50, 10) to the next dent (61.8, 33.8).
				Assert.Equal(Color.Blue.ToArgb(), Pixel(image, 55, 21).ToArgb());
				Assert.Equal(0, Pixel(image, 30, 20).A);

				// The original square and its three copies, and nothing between or after them.
				foreach (int x in new[] { 10, 30, 50, 70 })
					Assert.Equal(Color.Lime.ToArgb(), Pixel(image, x, 155).ToArgb());
				Assert.Equal(0, Pixel(image, 20, 155).A);
				Assert.Equal(0, Pixel(image, 90, 155).A);

				// The square at the origin is moved to (150, 150) and is 20 pixels wide.
				Assert.Equal(Color.Blue.ToArgb(), Pixel(image, 168, 168).ToArgb());
				Assert.Equal(0, Pixel(image, 5, 5).A);
			}
		}

		/// <summary>
		/// Layers reuse a cached frame when the contents are Equal, and projects save them with
		/// BinaryFormatter: a change deep inside a copy must make it unequal, and a saved copy
		/// must come back equal.
		/// </summary>
		[Fact]
		public void CopiesCompareByValueAndSurviveSaving()
		{
			ShapeAddableProperty contents = Contents();
			ShapeAddableProperty copy = (ShapeAddableProperty)contents.Copy();
			Assert.True(contents.Equals((PropertyBase)copy));

			ShapePointPropertySet path = (ShapePointPropertySet)((ShapeGroupPropertySet)copy.Properties[0]).Group.Properties[0];
			((LinearPointPropertySet)path.PointList.Properties[2]).Point.PointFValue = new PointF(1, 1);
			Assert.False(contents.Equals((PropertyBase)copy));

			using (MemoryStream stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, contents);
				stream.Position = 0;
				Assert.True(contents.Equals((PropertyBase)new BinaryFormatter().Deserialize(stream)));
			}
		}
	}
}
