/*
 * Checks the value logic of the property types without any UI. It covers interpolation between key
 * frames for numbers, vertices and colours, and how setters, copies and pastes keep each
 * property's name and bounds.
 */
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using Xunit;

namespace NiVE2.Tests.Plugin
{
	public class PropertyTests
	{
		/// <summary>
		/// Puts one key frame at each time 0, 1, 2 and so on, one per value, all with the same
		/// interpolation type.
		/// </summary>
		private static KeyFrame[] Keys(PropertyInterpolationType type, params PropertyBase[] values)
		{
			var keys = new KeyFrame[values.Length];
			for (int i = 0; i < values.Length; i++)
				keys[i] = new KeyFrame(i, values[i], type);
			return keys;
		}

		[Fact]
		public void KeyFramesInterpolateLinearAndCatmullRom()
		{
			var n = new NumberProperty("n", 0, 100, -100);
			var linear = Keys(PropertyInterpolationType.Liner, new NumberProperty("n", 0, 100, -100), new NumberProperty("n", 10, 100, -100), new NumberProperty("n", 30, 100, -100));
			// Linear keys 0, 10, 30 at times 0, 1, 2 give 5 at 0.5. Times outside the keys, -1 and
			// 3, take the first and last values, 0 and 30.
			Assert.Equal(5, ((NumberProperty)n.Interpolation(linear, 0.5)).DoubleValue);
			Assert.Equal(0, ((NumberProperty)n.Interpolation(linear, -1)).DoubleValue);
			Assert.Equal(30, ((NumberProperty)n.Interpolation(linear, 3)).DoubleValue);
			var catmull = Keys(PropertyInterpolationType.CatmullRom, linear[0].Property, linear[1].Property, linear[2].Property);
			// The same keys under Catmull-Rom give 3.75. With the first key repeated before
			// itself, the curve at 0.5 is 0.5·(10·0.5 + 10·0.25) = 3.75, pulled down by the key of
			// 30 that follows.
			Assert.Equal(3.75, ((NumberProperty)n.Interpolation(catmull, 0.5)).DoubleValue, 10);

			var v = new VertexProperty("v", new Vertex(), 100, -100);
			var vkeys = Keys(PropertyInterpolationType.Liner, new VertexProperty("v", new Vertex(0, 0, 0), 100, -100), new VertexProperty("v", new Vertex(10, 20, 30), 100, -100));
			Vertex mid = ((VertexProperty)v.Interpolation(vkeys, 0.5)).VertexValue;
			// Each axis is interpolated on its own: halfway from (0, 0, 0) to (10, 20, 30) is (5,
			// 10, 15).
			Assert.Equal(new[] { 5.0, 10, 15 }, new[] { mid.X, mid.Y, mid.Z });

			var c = new ColorProperty("c", Color.Black);
			var ckeys = Keys(PropertyInterpolationType.Liner, new ColorProperty("c", Color.FromArgb(255, 0, 0, 0)), new ColorProperty("c", Color.FromArgb(255, 200, 100, 50)));
			// Each channel is interpolated on its own: halfway to (200, 100, 50) is (100, 50, 25),
			// and alpha stays 255.
			Assert.Equal(Color.FromArgb(255, 100, 50, 25).ToArgb(), ((ColorProperty)c.Interpolation(ckeys, 0.5)).Color.ToArgb());
		}

		[Fact]
		public void CopiesAndPastesKeepTheirBounds()
		{
			var n = new NumberProperty("n", 5, 10, 0);
			// 15 is above the maximum of 10 and is clamped to it.
			n.DoubleValue = 15;
			Assert.Equal(10, n.DoubleValue);
			// The copy is independent: setting it to 1 leaves the original at 10.
			var copy = (NumberProperty)n.Copy();
			copy.DoubleValue = 1;
			Assert.Equal(10, n.DoubleValue);
			// A paste keeps this property's name and bounds, so the source's -50 is clamped to n's
			// minimum 0, not the source's -100.
			var pasted = (NumberProperty)n.PasteProperty(new NumberProperty("other", -50, 100, -100));
			Assert.Equal("n", pasted.PropertyName);
			Assert.Equal(0, pasted.DoubleValue);
			// A property of another type can't be pasted and gives null.
			Assert.Null(n.PasteProperty(new StringProperty("s", "x")));

			var s = new SelectableProperty("s", 0, "a", "b");
			// Index 2 does not fit s's two items and is not taken over, so the result is 0. The
			// setter below instead clamps 5 to the last index, 1.
			Assert.Equal(0, ((SelectableProperty)s.PasteProperty(new SelectableProperty("t", 2, "a", "b", "c"))).Selected);
			s.Selected = 5;
			Assert.Equal(1, s.Selected);
		}
	}
}
