using System;
using System.Drawing;
using NiVE2.Core.Text;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using Xunit;

namespace NiVE2.Tests.Text
{
	public class TextTests
	{
		/// <summary>
		/// Renders "ABCDE" through the text input's child, as a text layer does, with one selector
		/// (start, end, offset) that moves its characters 150 px down; start == end gives no selector.
		/// </summary>
		private static NBitmap Render(double start, double end, double offset)
		{
			InputChild child = new AnimatableTextInput().GetChildInput()[0];
			var props = new System.Collections.Generic.Dictionary<string, PropertyBase>();
			foreach (PropertyBase p in child.GetDefaultProperty())
				props.Add(p.PropertyName, p);
			((StringProperty)props["テキスト"]).Text = "ABCDE";
			((VertexProperty)props["サイズ"]).PointValue = new Point(400, 300);

			var selectors = (TextAddableProperty)props["アニメータ"];
			selectors.Properties = new PropertySetBase[0];
			if (start != end)
			{
				var selector = (TextSelectorProperty)selectors.CreateProperty(typeof(TextSelectorProperty));
				selector.InitializeDefaultProperty();
				selector.Start.DoubleValue = start;
				selector.End.DoubleValue = end;
				selector.Offset.DoubleValue = offset;
				var move = (PositionAnimatorPropertySet)selector.Animator.CreateProperty(typeof(PositionAnimatorPropertySet));
				move.InitializeDefaultProperty();
				move.Position.PointFValue = new PointF(0, 150);
				selector.Animator.Properties = new PropertySetBase[] { move };
				selectors.Properties = new PropertySetBase[] { selector };
			}
			return child.GetImage(0, new FixedComposition(new Size(640, 480)), new ReadOnlyDictionary<string, PropertyBase>(props));
		}

		/// <summary>
		/// Whether column x holds ink (alpha over 64) in rows [top, bottom).
		/// </summary>
		private static bool Ink(NBitmap image, int x, int top, int bottom)
		{
			byte[] d = image.GetData();
			for (int y = top; y < bottom; y++)
				if (d[(y * image.Width + x) * 4 + 3] > 64) return true;
			return false;
		}

		[Fact]
		public void SelectorOverSecondAndThirdCharactersMovesOnlyThem()
		{
			NBitmap plain = Render(0, 0, 0);
			NBitmap moved = Render(20, 60, 0);
			Assert.Equal(400, plain.Width);
			Assert.Equal(300, plain.Height);

			int first = -1, last = -1, lowFirst = -1, lowLast = -1;
			for (int x = 0; x < 400; x++)
			{
				Assert.False(Ink(plain, x, 120, 300));
				if (Ink(plain, x, 0, 120)) { if (first < 0) first = x; last = x; }
				if (Ink(moved, x, 150, 300)) { if (lowFirst < 0) lowFirst = x; lowLast = x; }
			}
			// The text draws; characters 2 and 3 went down and sit inside the line.
			Assert.True(first >= 0 && last - first > 100);
			Assert.True(first < lowFirst && lowLast < last && lowLast - lowFirst > 20);
			for (int x = 0; x < 400; x++)
			{
				// Characters 1, 4 and 5 stay where they were; nothing remains where 2 and 3 were.
				bool stays = x < lowFirst - 2 || x > lowLast + 2;
				if (stays) Assert.Equal(Ink(plain, x, 0, 120), Ink(moved, x, 0, 150));
				else if (x > lowFirst + 2 && x < lowLast - 2) Assert.False(Ink(moved, x, 0, 150));
			}
		}

		[Fact]
		public void OffsetShiftsTheSelectedRange()
		{
			Assert.Equal(Render(20, 60, 0).GetData(), Render(0, 40, 20).GetData());
			Assert.NotEqual(Render(20, 60, 0).GetData(), Render(0, 40, 0).GetData());
		}
	}
}
