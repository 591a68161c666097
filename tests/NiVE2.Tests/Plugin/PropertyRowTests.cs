/*
 * Tests the property edit rows from NiVE2.Plugin.Controls without the program running. Each row is
 * put in a small container that keeps the last property it receives. The row's child control is
 * then driven through Control's protected handlers, called by reflection. Each test checks both
 * the text the row shows and the property that reached the container.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using Xunit;

namespace NiVE2.Tests.Plugin
{
	public class PropertyRowTests
	{
		/// <summary>
		/// Parent for the rows under test. SetProperty keeps only the latest property and ignores
		/// makeKeyFrame, so Last is whatever the row sent most recently.
		/// </summary>
		private class Panel : UserControl, IPropertyControlContainer
		{
			public PropertyBase Last;
			public void SetProperty(PropertyBase property, bool makeKeyFrame) { Last = property; }
		}

		/// <summary>
		/// Looks up Control's protected handler named by method and calls it on control, with one
		/// click of button at (x, 5). This makes the row's own mouse logic run as if the user had
		/// pressed, dragged or released there.
		/// </summary>
		private static void Raise(Control control, string method, MouseButtons button, int x)
		{
			typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(control, new object[] { new MouseEventArgs(button, 1, x, 5, 0) });
		}

		[Fact]
		public void NumberRowShowsItsValueAndDragsWithinTheBounds()
		{
			var panel = new Panel();
			var row = new NumberPropertyEditControl("n", 1, NumberPropertyEditControlType.Int);
			panel.Controls.Add(row);
			// NumberProperty("n", 5, 10, 0) holds value 5 between maximum 10 and minimum 0.
			row.ChangeProperty(new NumberProperty("n", 5, 10, 0));
			Label value = (Label)row.Controls[0];
			Assert.Equal("5", value.Text);

			// A left drag from x 0 to x 20 would carry the value well past 5, yet the result is
			// 10, the maximum, so the drag stays within the bounds.
			Raise(value, "OnMouseDown", MouseButtons.Left, 0);
			Raise(value, "OnMouseMove", MouseButtons.Left, 20);
			Raise(value, "OnMouseUp", MouseButtons.Left, 20);
			Assert.Equal(10, ((NumberProperty)panel.Last).DoubleValue);
			Assert.Equal("10", value.Text);
		}

		[Fact]
		public void ChoiceAndTextRowsSendTheEditedProperty()
		{
			var panel = new Panel();
			var select = new SelectablePropertyEditControl("s");
			var text = new StringPropertyEditControl("t");
			panel.Controls.Add(select);
			panel.Controls.Add(text);

			select.ChangeProperty(new SelectableProperty("s", 0, "a", "b"));
			var combo = (ComboBox)select.Controls[0];
			Assert.Equal("a", combo.SelectedItem);
			combo.SelectedIndex = 1;
			Assert.Equal(1, ((SelectableProperty)panel.Last).Selected);

			text.ChangeProperty(new StringProperty("t", "old"));
			var box = (TextBox)text.Controls[0];
			Assert.Equal("old", box.Text);
			box.Text = "new";
			// Setting Text from code leaves Modified false in Windows Forms, so it is set by hand
			// to look like a user's edit before the leave handler is raised.
			box.Modified = true;
			typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
			Assert.Equal("new", ((StringProperty)panel.Last).Text);
		}
	}
}
